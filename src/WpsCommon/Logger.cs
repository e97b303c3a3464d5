using System;
using System.IO;

namespace WpsCommon
{
    /// <summary>
    /// 日志级别.
    /// </summary>
    public enum LOG_LEVEL
    {
        /// <summary>
        /// 信息
        /// </summary>
        INFO,

        /// <summary>
        /// 警告
        /// </summary>
        WARN,

        /// <summary>
        /// 错误
        /// </summary>
        ERROR
    }

    /// <summary>
    /// 日志：写入程序目录下的 WpsClient.log.
    /// </summary>
    public static class Logger
    {
        private static readonly object fileLock = new object ();
        private static readonly string logPath = Path.Combine (AppContext.BaseDirectory, "WpsClient.log");

        /// <summary>
        /// 追加一行日志（时间、级别、标签、内容），可在多个线程中调用.
        /// </summary>
        /// <param name="tag">标签</param>
        /// <param name="level">级别</param>
        /// <param name="log">内容</param>
        public static void WriteLog (string tag, LOG_LEVEL level, string log)
        {
            lock (fileLock)
            {
                File.AppendAllText (logPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] [{tag}] {log}{Environment.NewLine}");
            }
        }
    }
}
