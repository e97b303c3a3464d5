using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace WpsClient.Tests
{
    public class WpsUdpListenerTests
    {
        [Fact]
        public async Task ListenAsync_CollectsDevicesSkipsNonAddressesAndStopsAtRepeat ()
        {
            var listener = new WpsUdpListener ();
            // Listening starts before the sends so no datagram goes out unheard; the task is
            // awaited only after all five are sent.
            Task<bool> listening = listener.ListenAsync (5000, 47231);
            using (var device = new UdpClient ())
            {
                foreach (string datagram in new[] { "127.0.0.1:SN1", "device:SN0", "127.0.0.2:SN2", "127.0.0.1:SN1", "127.0.0.3:SN3" })
                {
                    byte[] bytes = Encoding.UTF8.GetBytes (datagram);
                    await device.SendAsync (bytes, bytes.Length, "127.0.0.1", 47231);
                }
            }

            Assert.True (await listening);
            Assert.Equal (new[] { "127.0.0.1 SN1", "127.0.0.2 SN2" }, listener.ServerAddresses.Select (x => x.Address + " " + x.SN));
        }

        [Fact]
        public async Task ListenAsync_ReturnsFalseWhenSilentPastTimeout ()
        {
            Assert.False (await new WpsUdpListener ().ListenAsync (200, 47232));
        }
    }
}
