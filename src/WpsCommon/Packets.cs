using System.Runtime.InteropServices;

namespace WpsCommon
{
    /// <summary>
    /// 数据包接口，请求、响应和通知包都实现它.
    /// </summary>
    public interface PacketBase
    {
    }

    /// <summary>
    /// 附属数据类型.
    /// </summary>
    public enum VerifyDataType : byte
    {
        /// <summary>
        /// 无附属数据
        /// </summary>
        NULL = 0,

        /// <summary>
        /// 附属数据为字节
        /// </summary>
        BYTES = 1
    }

    /// <summary>
    /// 响应结果.
    /// </summary>
    public enum RepType : byte
    {
        /// <summary>
        /// 请求成功
        /// </summary>
        SUCCESS = 0,

        /// <summary>
        /// 请求失败
        /// </summary>
        FAIL = 1
    }

    /// <summary>
    /// 请求包：客户端发给服务器，后跟 DataLength 字节数据.
    /// </summary>
    [StructLayout (LayoutKind.Sequential, Pack = 1)]
    public struct RequestPacket : PacketBase
    {
        /// <summary>
        /// 包头标记
        /// </summary>
        public byte Mark;

        /// <summary>
        /// 请求命令
        /// </summary>
        public ushort Command;

        /// <summary>
        /// 请求序号
        /// </summary>
        public uint Serial;

        /// <summary>
        /// 附属数据类型
        /// </summary>
        public VerifyDataType DataType;

        /// <summary>
        /// 附属数据长度
        /// </summary>
        public uint DataLength;
    }

    /// <summary>
    /// 响应包：服务器对请求的回答，包头标记 170.
    /// </summary>
    [StructLayout (LayoutKind.Sequential, Pack = 1)]
    public struct ResponsePacket : PacketBase
    {
        /// <summary>
        /// 包头标记
        /// </summary>
        public byte Mark;

        /// <summary>
        /// 所响应的请求命令
        /// </summary>
        public ushort ResponseCommand;

        /// <summary>
        /// 所响应的请求序号
        /// </summary>
        public uint RequestSerial;

        /// <summary>
        /// 响应结果
        /// </summary>
        public RepType Code;

        /// <summary>
        /// 附属数据类型
        /// </summary>
        public VerifyDataType DataType;

        /// <summary>
        /// 附属数据长度
        /// </summary>
        public uint DataLength;
    }

    /// <summary>
    /// 通知包：服务器主动发出，包头标记 255.
    /// </summary>
    [StructLayout (LayoutKind.Sequential, Pack = 1)]
    public struct NotifyPacket : PacketBase
    {
        /// <summary>
        /// 包头标记
        /// </summary>
        public byte Mark;

        /// <summary>
        /// 通知代码
        /// </summary>
        public ushort Code;

        /// <summary>
        /// 附属数据类型
        /// </summary>
        public VerifyDataType DataType;

        /// <summary>
        /// 附属数据长度
        /// </summary>
        public uint DataLength;
    }
}
