using System;
using WpsCommon;

namespace WpsClient
{
    /// <summary>
    /// 接收到服务器消息事件参数
    /// </summary>
    public class MessageArgs : EventArgs
    {
        /// <summary>
        /// 消息包
        /// </summary>
        public PacketBase Message;

        /// <summary>
        /// 跟随消息的数据
        /// </summary>
        public byte[] Data;

        /// <summary>
        /// 请求是否成功（只用于响应包）
        /// </summary>
        public bool Success;
    }
}
