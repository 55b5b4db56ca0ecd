using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using XTRemote.Network;
using XTRemote.Network.Udp;
using Xunit;
using SystemUdpClient = System.Net.Sockets.UdpClient;

namespace XTRemote.Tests
{
    /// <summary>
    /// Each test binds its own ports in 28130 to 28139, so a port still held by one test cannot
    /// fail another.
    /// </summary>
    public class UdpTests
    {
        private static readonly IPAddress Loopback = IPAddress.Loopback;

        /// <summary>
        /// Answers each datagram on the port with its bytes reversed, until disposed.
        /// </summary>
        private static SystemUdpClient StartEcho(int port)
        {
            // Disposing the returned client ends the blocking Receive with an exception. The catch
            // below turns that into the end of the loop.
            var echo = new SystemUdpClient(new IPEndPoint(Loopback, port));
            Task.Run(() =>
            {
                try
                {
                    while (true)
                    {
                        var from = new IPEndPoint(IPAddress.Any, 0);
                        byte[] data = echo.Receive(ref from);
                        // The reply is reversed so a test can tell it came through the echo and is
                        // not its own datagram.
                        echo.Send(Enumerable.Reverse(data).ToArray(), data.Length, from);
                    }
                }
                catch (Exception) { }
            });
            return echo;
        }

        [Fact]
        public void ServerRaisesMessageReceivedWithTheSenderAndReleasesItsPortOnDispose()
        {
            MessageReceivedEventArgs received = null;
            var server = new UdpServer(Loopback, 28130);
            ((INetworkListener)server).MessageReceived += (s, e) => received = e;
            Assert.True(server.Start());
            Assert.True(TestSupport.WaitUntil(() => server.IsRunning));
            using (var sender = new SystemUdpClient(new IPEndPoint(Loopback, 28131)))
                sender.Send(new byte[] { 1, 2, 3 }, 3, new IPEndPoint(Loopback, 28130));
            Assert.True(TestSupport.WaitUntil(() => received != null));
            Assert.Equal(new byte[] { 1, 2, 3 }, received.Message.ToArray());
            Assert.Equal(new IPEndPoint(Loopback, 28131), received.From);
            server.Dispose();
            Assert.False(server.IsRunning);
            // Binding the port again throws if Dispose did not release it.
            new SystemUdpClient(new IPEndPoint(Loopback, 28130)).Close();

            // An endpoint the IPv4 socket cannot bind is not listened on, and Start says so.
            using (var unbound = new UdpServer(IPAddress.IPv6Loopback, 28130))
                Assert.False(unbound.Start());
        }

        [Fact]
        public void ClientSendReturnsTheReplyWithAndWithoutItsListener()
        {
            using (StartEcho(28132))
            {
                var client = new UdpClient(new IPEndPoint(Loopback, 28133), new IPEndPoint(Loopback, 28132));
                // A wait that elapses gives null and leaves no receive behind to take the next reply.
                Assert.Null(client.Send(new IPEndPoint(Loopback, 28134), new byte[] { 7 }, TimeSpan.FromMilliseconds(300), true));
                // The reply is the payload reversed by the echo.
                Assert.Equal(new byte[] { 3, 2, 1 }, client.Send(new byte[] { 1, 2, 3 }, TimeSpan.FromSeconds(2), true));
                // An empty payload is refused before anything is sent.
                Assert.Throws<InvalidOperationException>(() => client.Send(new byte[0], TimeSpan.FromSeconds(1), true));
                Assert.True(client.Start());
                Assert.True(TestSupport.WaitUntil(() => client.IsRunning));
                // With the listener running, Send still returns the reply directly.
                Assert.Equal(new byte[] { 6, 5, 4 }, client.Send(new byte[] { 4, 5, 6 }, TimeSpan.FromSeconds(2), true));
                Assert.Null(client.Send(new IPEndPoint(Loopback, 28134), new byte[] { 7 }, TimeSpan.FromMilliseconds(300), true));
                // After that wait, replies reach MessageReceived again.
                MessageReceivedEventArgs received = null;
                ((INetworkListener)client).MessageReceived += (s, e) => received = e;
                client.Send(new byte[] { 8, 9 });
                Assert.True(TestSupport.WaitUntil(() => received != null, 2000));
                Assert.Equal(new byte[] { 9, 8 }, received.Message.ToArray());
                client.Dispose();
                Assert.False(client.IsRunning);
            }
        }

        [Fact]
        public void DisposeAfterASendReleasesThePort()
        {
            using (StartEcho(28135))
            {
                var client = new UdpClient(new IPEndPoint(Loopback, 28136), new IPEndPoint(Loopback, 28135));
                client.Send(new byte[] { 1 });
                client.Dispose();
                Assert.False(client.IsRunning);
                // Binding 28136 again proves the port was freed after a send without Start.
                new SystemUdpClient(new IPEndPoint(Loopback, 28136)).Close();
            }

            // A fresh server sends to a host given as text as well.
            using (var receiver = new SystemUdpClient(new IPEndPoint(Loopback, 28139)))
            using (var server = new UdpServer(Loopback, 28138))
            {
                // Without a timeout, a lost datagram would hang Receive instead of failing the
                // test.
                receiver.Client.ReceiveTimeout = 2000;
                server.Send("hi", "127.0.0.1", 28139);
                var from = new IPEndPoint(IPAddress.Any, 0);
                Assert.Equal("hi", Encoding.UTF8.GetString(receiver.Receive(ref from)));
            }
        }

        [Fact]
        public void UnicastMessageReachesTheBroadcastListenerAsTheSameMessage()
        {
            var message = new BroadcastMessage(MessageType.Error, "Fehler: ä");
            // The byte round trip must keep the type and the non-ASCII text.
            BroadcastMessage copy = BroadcastMessage.FromByteArray(message.ToByteArray());
            Assert.Equal((MessageType.Error, "Fehler: ä"), (copy.Type, copy.Message));

            BroadcastMessage received = null;
            using (var listener = new UDPBroadcastListener(28137))
            {
                listener.CommandReceived += m => received = m;
                new UdpBroadcaster(28137).UnicastMessage("127.0.0.1", message);
                Assert.True(TestSupport.WaitUntil(() => received != null));
            }
            // The check runs after the listener is disposed, on the message captured before that.
            Assert.Equal((MessageType.Error, "Fehler: ä"), (received.Type, received.Message));
        }
    }
}
