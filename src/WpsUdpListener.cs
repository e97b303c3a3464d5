/*
 * Collects servers that announce themselves by UDP broadcast. ListenAsync binds a local IPv4 port
 * and receives datagrams until one overall timeout expires or an already-seen address repeats.
 * Each new address is kept with its serial in ServerAddresses. The result is true once any valid
 * address arrived, even if listening later ended with an error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using WpsCommon;

namespace WpsClient
{
    /// <summary>
    /// UDP 监听器.
    /// </summary>
    public class WpsUdpListener
    {
        private const int DEFAULT_TIMEOUT = 10000;

        /// <summary>
        /// 地址列表.
        /// </summary>
        public List<UdpPackage> ServerAddresses { get; } = new List<UdpPackage>();

        private UdpClient udpClient;

        /// <summary>
        /// 开始监听UDP 广播
        /// </summary>
        /// <param name="timeoutMs">超时时间，单位毫秒.</param>
        /// <returns>成功返回 True,否则返回 False.</returns>
        public async Task<bool> ListenAsync(int timeoutMs = DEFAULT_TIMEOUT, int port = 12345)
        {
            bool success = false;
            // Each call starts with an empty list, so results from a previous listen are
            // discarded.
            ServerAddresses.Clear();
            try
            {
                // 绑定本地端口
                using (udpClient = new UdpClient (port, AddressFamily.InterNetwork))
                {
                    // One delay covers the whole listen, so the timeout bounds the total time
                    // rather than the wait between datagrams.
                    Task cancelTask = Task.Delay (timeoutMs);
                    while (true)
                    {
                        // 要监听的客户端 ip 和端口
                        Task<UdpReceiveResult> receiveTask = udpClient.ReceiveAsync ();
                        await Task.WhenAny (receiveTask, cancelTask);
                        // 超时的时候 cancelTask 会自动触发完成，只要没有收到数据就是超时
                        if (!receiveTask.IsCompleted)
                        {
                            // A timeout is not an error: whatever was collected is kept, and the
                            // success flag reflects it.
                            if (cancelTask != null) cancelTask.Dispose ();
                            Console.WriteLine ("UDP listen timeout.");
                            WriteLog (LOG_LEVEL.INFO, "UDP listen timeout.");
                            break;
                        }

                        UdpReceiveResult result = receiveTask.Result;
                        string data = Encoding.UTF8.GetString (result.Buffer);
                        if (string.IsNullOrEmpty (data)) continue;
                        //解析数据
                        int index = data.IndexOf(':');
                        string sn = null;
                        // The text is split at the first ':' only when that colon is neither the
                        // first nor the last character; text without a colon is taken whole as the
                        // address, and sn stays null.
                        if (index > 0 && index < data.Length - 1)
                        {
                            sn = data.Substring(index + 1);
                            data = data.Substring(0, index);
                        }
                        // Datagrams that do not parse as an IP address are ignored, and listening
                        // continues.
                        if (IPAddress.TryParse (data, out var ip))
                        {
                            Console.WriteLine ("Get UDP broadcast address: " + data + ", SN: " + sn);
                            WriteLog (LOG_LEVEL.INFO, "Get UDP broadcast address: " + data + ", SN: " + sn);
                            success = true;
                            // Hearing a known address again stops listening early, so the list
                            // holds each address once.
                            if (ServerAddresses.Any (x => x.Address == data))
                            {
                                WriteLog (LOG_LEVEL.INFO, "Get repeated address!");
                                break; //如果收到重复的,则立即结束监听
                            }

                            ServerAddresses.Add (new UdpPackage () { Address = data, SN = sn });
                        }

                        sn = null;
                    }

                    udpClient.Close ();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine ("Get UDP error: " + e);
                WriteLog (LOG_LEVEL.ERROR, "Get UDP error: " + e);
            }

            // Cleared after the using block so no disposed client is kept between calls.
            udpClient = null;

            Console.WriteLine ("ListenAsync result = " + success);
            WriteLog (LOG_LEVEL.INFO, "ListenAsync result = " + success);

            return success;
        }

        private static void WriteLog(LOG_LEVEL level, string log)
        {
            Logger.WriteLog("Udp", level, log);
        }
    }
    /// <summary>
    /// UDP 数据包.
    /// </summary>
    public class UdpPackage
    {
        /// <summary>
        /// IP 地址
        /// </summary>
        public string Address;
        /// <summary>
        /// 设备序列号
        /// </summary>
        public string SN;

        public override string ToString()
        {
            return Address;
        }
    }
}
