/*
 * Tests WpsTcpClient against a raw loopback socket that writes packet structs as their in-memory
 * bytes, followed by their data. The tests then check what the client raises through ServerMessage
 * and DownloadProgressChanged, or what it writes. xUnit builds a fresh instance, and so a fresh
 * client, for each test and calls Dispose afterwards, closing client and peer. ConnectAsync must
 * run before the peer is used. NextMessage waits up to 5 s for the next queued message.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using WpsCommon;
using Xunit;

namespace WpsClient.Tests
{
    public class WpsTcpClientTests : IDisposable
    {
        private readonly WpsTcpClient client = new WpsTcpClient ();
        /// <summary>
        /// Holds the MessageArgs the client raises, so the test thread can wait for them with a
        /// timeout.
        /// </summary>
        private readonly BlockingCollection<MessageArgs> messages = new BlockingCollection<MessageArgs> ();
        /// <summary>
        /// The accepted server-side socket. It stays null until ConnectAsync runs, hence the null
        /// check in Dispose.
        /// </summary>
        private Socket peer;

        // 在环回地址上开一个对端，并让被测客户端连上它
        private async Task ConnectAsync ()
        {
            // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint.
            var listener = new TcpListener (IPAddress.Loopback, 0);
            listener.Start ();
            // Attached before connecting so a message sent right after the connection opens is
            // queued.
            client.ServerMessage += (sender, e) => messages.Add (e);
            Assert.True (await client.ConnectAsync ("127.0.0.1", ((IPEndPoint) listener.LocalEndpoint).Port));
            peer = await listener.AcceptSocketAsync ();
            // Stopping the listener after one accept keeps the accepted peer open; only later
            // connection attempts are refused.
            listener.Stop ();
        }

        private MessageArgs NextMessage ()
        {
            Assert.True (messages.TryTake (out MessageArgs message, 5000));
            return message;
        }

        /// <summary>
        /// Copies the struct's raw bytes, which with the Pack = 1 sequential layout form the wire
        /// header. For example, a RequestPacket is 1+2+4+1+4 = 12 bytes, a ResponsePacket 13 and a
        /// NotifyPacket 8.
        /// </summary>
        private static byte[] Bytes<T> (T packet) where T : unmanaged
        {
            return MemoryMarshal.AsBytes (MemoryMarshal.CreateReadOnlySpan (ref packet, 1)).ToArray ();
        }

        public void Dispose ()
        {
            client.Dispose ();
            peer?.Dispose ();
        }

        [Fact]
        public async Task ConnectAsync_TrueWhenServerListensFalseWhenNot ()
        {
            await ConnectAsync ();
            // The peer's local port belongs to the listener that has already been stopped, so a
            // new connection to it is refused and ConnectAsync must return false.
            int port = ((IPEndPoint) peer.LocalEndPoint).Port;
            using (var refused = new WpsTcpClient ())
            {
                Assert.False (await refused.ConnectAsync ("127.0.0.1", port));
            }
        }

        [Fact]
        public async Task SendRequest_WritesStructBytesThenData ()
        {
            var request = new RequestPacket { Mark = 1, Command = 7, Serial = 42, DataType = VerifyDataType.BYTES, DataLength = 3 };
            // Before any connection, SendRequest is expected to return false rather than throw.
            Assert.False (client.SendRequest (request, new byte[] { 1, 2, 3 }));

            await ConnectAsync ();
            Assert.True (client.SendRequest (request, new byte[] { 1, 2, 3 }));
            // The expected wire form is the 12 header bytes followed by the 3 data bytes, 15 bytes
            // in all.
            byte[] expected = Bytes (request).Concat (new byte[] { 1, 2, 3 }).ToArray ();
            byte[] received = new byte[expected.Length];
            new NetworkStream (peer).ReadExactly (received);
            Assert.Equal (expected, received);
        }

        [Fact]
        public async Task ServerMessage_BringsResponsesWithDataAndSuccess ()
        {
            await ConnectAsync ();
            // ok announces 2 data bytes, so the client must take 5, 6 as its data before reading
            // the failed header. The single send is 1 + 13 + 2 + 13 = 29 bytes.
            var ok = new ResponsePacket { Mark = 170, ResponseCommand = 7, RequestSerial = 42, Code = RepType.SUCCESS, DataType = VerifyDataType.BYTES, DataLength = 2 };
            var failed = new ResponsePacket { Mark = 170, ResponseCommand = 8, RequestSerial = 43, Code = RepType.FAIL };
            // 开头一个未知包头字节应被跳过
            peer.Send (new byte[] { 1 }.Concat (Bytes (ok)).Concat (new byte[] { 5, 6 }).Concat (Bytes (failed)).ToArray ());

            MessageArgs first = NextMessage ();
            Assert.Equal (7, ((ResponsePacket) first.Message).ResponseCommand);
            Assert.Equal (42u, ((ResponsePacket) first.Message).RequestSerial);
            Assert.Equal (new byte[] { 5, 6 }, first.Data);
            Assert.True (first.Success);

            MessageArgs second = NextMessage ();
            Assert.Equal (43u, ((ResponsePacket) second.Message).RequestSerial);
            // A response with DataLength 0 is expected to give null Data, and Code FAIL to give
            // Success false.
            Assert.Null (second.Data);
            Assert.False (second.Success);
        }

        [Fact]
        public async Task ServerMessage_BringsNotification ()
        {
            await ConnectAsync ();
            peer.Send (Bytes (new NotifyPacket { Mark = 255, Code = 3 }));

            MessageArgs message = NextMessage ();
            Assert.Equal (3, ((NotifyPacket) message.Message).Code);
            // A notification with no data is expected to count as success.
            Assert.True (message.Success);

            // 包头分两段到达
            byte[] split = Bytes (new NotifyPacket { Mark = 255, Code = 4 });
            // Sends the first 3 of the 8 header bytes, pauses 200 ms, then sends the other 5. The
            // client must join both pieces into one header.
            peer.Send (split, 3, SocketFlags.None);
            Thread.Sleep (200);
            peer.Send (split, 3, split.Length - 3, SocketFlags.None);
            Assert.Equal (4, ((NotifyPacket) NextMessage ().Message).Code);
        }

        [Fact]
        public async Task LongData_ArrivesWholeWithProgressTo100 ()
        {
            var progress = new ConcurrentQueue<int> ();
            client.DownloadProgressChanged += (sender, e) => progress.Enqueue (e.Percentage);
            await ConnectAsync ();
            // 200000 random bytes, seeded with 1 so every run sends the same data, follow an
            // 8-byte notify header in one send.
            byte[] data = new byte[200000];
            new Random (1).NextBytes (data);
            peer.Send (Bytes (new NotifyPacket { Mark = 255, DataType = VerifyDataType.BYTES, DataLength = (uint) data.Length }).Concat (data).ToArray ());

            Assert.Equal (data, NextMessage ().Data);
            // Only the last progress value is checked, so the number of events and the
            // intermediate percentages are not constrained.
            Assert.Equal (100, progress.Last ());
        }

        [Fact]
        public async Task ServerDisconnected_RaisedWhenPeerCloses ()
        {
            var disconnected = new ManualResetEventSlim ();
            client.ServerDisconnected += (sender, e) => disconnected.Set ();
            await ConnectAsync ();
            peer.Close ();

            Assert.True (disconnected.Wait (5000));
        }

        [Fact]
        public async Task ServerDisconnected_RaisedWhenDataStallsPastTimeout ()
        {
            var disconnected = new ManualResetEventSlim ();
            client.ServerDisconnected += (sender, e) => disconnected.Set ();
            await ConnectAsync ();
            // The header announces 12 data bytes but only 3 follow. The test waits up to 10 s for
            // the client to give up and raise a message with Success false.
            peer.Send (Bytes (new ResponsePacket { Mark = 170, DataType = VerifyDataType.BYTES, DataLength = 12 }).Concat (new byte[] { 1, 2, 3 }).ToArray ());

            Assert.True (messages.TryTake (out MessageArgs stalled, 10000));
            Assert.False (stalled.Success);
            // 迟到的其余数据不应被当作下一个包头
            peer.Send (Bytes (new NotifyPacket { Mark = 255, Code = 9 }).Concat (new byte[] { 0 }).ToArray ());
            Assert.True (disconnected.Wait (5000));
            Assert.False (messages.TryTake (out _, 500));
        }
    }
}
