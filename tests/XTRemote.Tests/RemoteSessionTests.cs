using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using XTRemote.Model;
using XTRemote.Stubs.Panel;
using Xunit;

namespace XTRemote.Tests
{
    /// <summary>
    /// The remote session as the program joins it: Connection.Connect through App.HostingManager,
    /// the XMPP server (prosody, started by stubs/xmpp/start.sh with its default panel accounts),
    /// the panel stand-in and the content stand-in.
    /// </summary>
    public class RemoteSessionTests : IClassFixture<ContentServer>
    {
        private const string Mac = "00-11-22-33-44-55";
        private const string XmppPassword = "xmpp-secret";
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        private static PanelStandIn StartPanel()
        {
            var panel = new PanelStandIn(Mac, "admin", "secret", XmppPassword, "HPGW-MAX1 0.12.3.beta", 3, new[] { "statusGet" });
            panel.StartAsync().GetAwaiter().GetResult();
            return panel;
        }

        private static (HttpStatusCode, string) Get(Uri address, string path)
        {
            using (HttpResponseMessage response = Http.GetAsync(new Uri(address, path)).GetAwaiter().GetResult())
                return (response.StatusCode, response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
        }

        private static void Disconnect(Connection connection)
        {
            connection.Disconnect();
            Assert.True(TestSupport.WaitUntil(() => !App.HostingManager.Hosts.Any()), "the host was not removed");
        }

        [Fact]
        public void ConnectRelaysActionsToThePanelAndDisconnectStops()
        {
            using (PanelStandIn panel = StartPanel())
            {
                var connection = new Connection("panel", Mac, "admin", "secret", XmppPassword);
                var states = new List<string>();
                connection.PropertyChanged += (s, e) => { lock (states) states.Add(e.PropertyName + "=" + (e.PropertyName == "IsConnecting" ? connection.IsConnecting : connection.IsConnected)); };
                Assert.True(connection.Connect());
                Assert.True(TestSupport.WaitUntil(() => connection.IsConnected), "not connected");
                lock (states)
                    Assert.True(states.IndexOf("IsConnecting=True") >= 0 && states.IndexOf("IsConnecting=True") < states.IndexOf("IsConnected=True"), string.Join(" ", states));
                Uri address = connection.Address;
                Assert.Equal("localhost", address.Host);
                Assert.InRange(address.Port, 18020, 18039);

                Assert.Equal((HttpStatusCode.OK, "{\"a\":\"1\",\"b\":\"x y\"}"), Get(address, "/action/statusGet?a=1&b=x%20y"));
                Assert.Contains("\"message\" : \"" + panel.Token + "\"", Get(address, "/action/tokenGet").Item2);
                Assert.Equal((HttpStatusCode.OK, "{\"error\":\"unknown action: action/reboot\"}"), Get(address, "/action/reboot"));
                Assert.Contains("Policy 3 (admin), firmware 0.12.3.beta", Get(address, "/action/login").Item2);
                Assert.Contains("Policy 1 (user)", Get(address, "/setting/index1.htm").Item2);

                Disconnect(connection);
                Assert.False(connection.IsConnected);
                Assert.Null(connection.Address);
                Assert.Contains("IsConnected=False", states);
                ushort port = App.HostingManager.PullPort();
                App.HostingManager.PushPort(port);
                Assert.Equal(address.Port, port);
            }
        }

        [Fact]
        public void WrongPanelPasswordFailsAndKeepsNoHost()
        {
            using (StartPanel())
            {
                var connection = new Connection("panel", Mac, "admin", "wrong", XmppPassword);
                bool wasConnecting = false;
                connection.PropertyChanged += (s, e) => wasConnecting |= connection.IsConnecting;
                Assert.True(connection.Connect());
                Assert.True(TestSupport.WaitUntil(() => wasConnecting && !connection.IsConnecting && !App.HostingManager.Hosts.Any()), "the failed host was kept");
                Assert.False(connection.IsConnected);
            }
        }

        [Fact]
        public void ActionsGive404BeforeTheTokenAndWithoutAReply()
        {
            // No panel signed in: no token arrives, so the interceptor refuses /action/ requests.
            var waiting = new Connection("panel", Mac, "admin", "secret", XmppPassword);
            Assert.True(waiting.Connect());
            Uri address = App.HostingManager.Hosts.Single().Address;
            Assert.Equal(HttpStatusCode.NotFound, Get(address, "/action/statusGet").Item1);
            Disconnect(waiting);

            var connection = new Connection("panel", Mac, "admin", "secret", XmppPassword);
            using (PanelStandIn panel = StartPanel())
            {
                Assert.True(connection.Connect());
                Assert.True(TestSupport.WaitUntil(() => connection.IsConnected), "not connected");
            }
            // The panel has gone, so the request waits for the timeout.
            Assert.Equal(HttpStatusCode.NotFound, Get(connection.Address, "/action/statusGet").Item1);
            Disconnect(connection);
        }
    }
}
