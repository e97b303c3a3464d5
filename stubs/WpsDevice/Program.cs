// 设备替身（stand-in）：本机没有真实设备，此程序代替设备，让 WpsClient 能像调用方那样运行；不是设备本身.
// 参数：地址（默认 127.0.0.1）、SN、TCP 端口（默认 12346）、UDP 广播端口（默认 12345）.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using WpsCommon;

namespace WpsDevice
{
    public static class Program
    {
        public static async Task Main (string[] args)
        {
            string address = args.Length > 0 ? args[0] : "127.0.0.1";
            string sn = args.Length > 1 ? args[1] : "SN0001";
            int tcpPort = args.Length > 2 ? int.Parse (args[2]) : 12346;
            int udpPort = args.Length > 3 ? int.Parse (args[3]) : 12345;

            var listener = new TcpListener (IPAddress.Parse (address), tcpPort);
            listener.Start ();
            Console.WriteLine ($"Device {sn} listening on {address}:{tcpPort}, announcing to UDP port {udpPort}.");
            _ = Task.Run (() => AnnounceAsync (address, sn, udpPort));
            while (true)
            {
                TcpClient connection = await listener.AcceptTcpClientAsync ();
                _ = Task.Run (() => Serve (connection));
            }
        }

        // 大约每秒向 127.0.0.1 发送一次 "地址:SN"
        private static async Task AnnounceAsync (string address, string sn, int udpPort)
        {
            using (var udpClient = new UdpClient ())
            {
                byte[] datagram = Encoding.UTF8.GetBytes ($"{address}:{sn}");
                while (true)
                {
                    await udpClient.SendAsync (datagram, datagram.Length, "127.0.0.1", udpPort);
                    await Task.Delay (1000);
                }
            }
        }

        // 先发一个通知，然后把每个请求的数据原样放在响应里送回
        private static void Serve (TcpClient connection)
        {
            using (connection)
            using (NetworkStream stream = connection.GetStream ())
            {
                Console.WriteLine ($"Client {connection.Client.RemoteEndPoint} connected.");
                Send (stream, new NotifyPacket { Mark = 255, Code = 1, DataType = VerifyDataType.NULL }, new byte[0]);
                Console.WriteLine ("Sent notification 1.");
                byte[] head = new byte[Marshal.SizeOf<RequestPacket> ()];
                try
                {
                    while (true)
                    {
                        stream.ReadExactly (head);
                        RequestPacket request = MemoryMarshal.Read<RequestPacket> (head);
                        byte[] data = new byte[request.DataLength];
                        stream.ReadExactly (data);
                        Console.WriteLine ($"Received request {request.Command} #{request.Serial} with {data.Length} bytes.");
                        Send (stream, new ResponsePacket
                        {
                            Mark = 170,
                            ResponseCommand = request.Command,
                            RequestSerial = request.Serial,
                            Code = RepType.SUCCESS,
                            DataType = data.Length > 0 ? VerifyDataType.BYTES : VerifyDataType.NULL,
                            DataLength = (uint) data.Length
                        }, data);
                        Console.WriteLine ($"Sent response {request.Command} #{request.Serial} with {data.Length} bytes.");
                    }
                }
                catch (IOException)
                {
                    Console.WriteLine ("Client disconnected.");
                }
            }
        }

        private static void Send<T> (NetworkStream stream, T packet, byte[] data) where T : unmanaged
        {
            stream.Write ([.. MemoryMarshal.AsBytes (MemoryMarshal.CreateReadOnlySpan (ref packet, 1)), .. data]);
        }
    }
}
