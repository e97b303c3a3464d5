// 调用方示例：发现设备、连接、发送请求、接收响应和通知.
// 参数：设备的 TCP 端口（默认 12346，与 stubs/WpsDevice 相同）.
using System;
using System.Threading;
using System.Threading.Tasks;
using WpsCommon;

namespace WpsClient.Example
{
    public static class Program
    {
        public static async Task<int> Main (string[] args)
        {
            // With no argument the port is 12346. A non-numeric argument makes int.Parse throw
            // before discovery starts.
            int tcpPort = args.Length > 0 ? int.Parse (args[0]) : 12346;

            var udpListener = new WpsUdpListener ();
            // Listens for 3000 ms. The bool result is not used here; the count check below decides
            // whether any device was found.
            await udpListener.ListenAsync (3000);
            foreach (UdpPackage device in udpListener.ServerAddresses)
            {
                Console.WriteLine ($"Found device {device.Address}, SN {device.SN}");
            }

            if (udpListener.ServerAddresses.Count == 0)
            {
                Console.WriteLine ("No device found: start a device first (see README).");
                return 1;
            }

            // Two requests are sent below, so the count starts at 2. Each response handled by the
            // ResponsePacket listener takes off one, and Wait returns true at zero.
            var responses = new CountdownEvent (2);
            // Registered before ConnectAsync, so a packet forwarded through ServerMessage as soon
            // as the connection opens already finds its listener.
            EventListener.AddListener<NotifyPacket> (p => Console.WriteLine ($"Notification: code {p.Code}, {p.DataLength} bytes"));
            EventListener.AddListener<ResponsePacket> (p =>
            {
                Console.WriteLine ($"Response: command {p.ResponseCommand} #{p.RequestSerial}, {p.Code}, {p.DataLength} bytes");
                responses.Signal ();
            });

            using (var client = new WpsTcpClient ())
            {
                client.ServerMessage += (sender, e) =>
                {
                    Console.WriteLine ($"Server message: success {e.Success}, data {e.Data?.Length ?? 0} bytes");
                    // The countdown only reaches zero if this forwarding hands each response to
                    // the ResponsePacket listener registered above.
                    EventListener.Trigger (e.Message);
                };
                client.DownloadProgressChanged += (sender, e) => Console.WriteLine ($"Download {e.Percentage}%");
                client.ServerDisconnected += (sender, e) => Console.WriteLine ("Server disconnected");

                // Only the first discovered device is used.
                string address = udpListener.ServerAddresses[0].Address;
                if (!await client.ConnectAsync (address, tcpPort))
                {
                    Console.WriteLine ($"Could not connect to {address}:{tcpPort}.");
                    return 1;
                }

                byte[] small = { 1, 2, 3, 4 };
                byte[] large = new byte[5000];
                // DataLength is set from the array it accompanies, so the header announces exactly
                // the bytes written after it.
                client.SendRequest (new RequestPacket { Command = 1, Serial = 1, DataType = VerifyDataType.BYTES, DataLength = (uint) small.Length }, small);
                client.SendRequest (new RequestPacket { Command = 2, Serial = 2, DataType = VerifyDataType.BYTES, DataLength = (uint) large.Length }, large);
                // Blocks this thread for up to 10000 ms. Returning 1 still leaves the using block,
                // so the client is disposed.
                if (!responses.Wait (10000))
                {
                    Console.WriteLine ("No responses within 10 s.");
                    return 1;
                }
            }

            return 0;
        }
    }
}
