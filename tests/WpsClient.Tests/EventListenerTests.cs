/*
 * Checks that EventListener delivers a triggered packet only to listeners registered for that
 * packet type. It also checks that removing one listener stops its calls while the others keep
 * receiving. The listeners are kept in named delegate variables so RemoveListener gets the same
 * instance that AddListener got.
 */
using System.Collections.Generic;
using WpsCommon;
using Xunit;

namespace WpsClient.Tests
{
    public class EventListenerTests
    {
        [Fact]
        public void Trigger_CallsListenersOfPacketTypeOnlyUntilRemoved ()
        {
            var first = new List<ushort> ();
            var second = new List<ushort> ();
            var responses = new List<uint> ();
            EventListener.GameEventListener<NotifyPacket> onFirst = p => first.Add (p.Code);
            EventListener.GameEventListener<NotifyPacket> onSecond = p => second.Add (p.Code);
            EventListener.GameEventListener<ResponsePacket> onResponse = p => responses.Add (p.RequestSerial);
            EventListener.AddListener (onFirst);
            EventListener.AddListener (onSecond);
            EventListener.AddListener (onResponse);

            EventListener.Trigger (new NotifyPacket { Code = 3 });
            Assert.Equal (new ushort[] { 3 }, first);
            Assert.Equal (new ushort[] { 3 }, second);
            Assert.Empty (responses);

            // After onFirst is removed, code 4 reaches only the second list, and the response
            // reaches only its own listener.
            EventListener.RemoveListener (onFirst);
            EventListener.Trigger (new NotifyPacket { Code = 4 });
            EventListener.Trigger (new ResponsePacket { RequestSerial = 5 });
            Assert.Equal (new ushort[] { 3 }, first);
            Assert.Equal (new ushort[] { 3, 4 }, second);
            Assert.Equal (new uint[] { 5 }, responses);
        }
    }
}
