using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Matrix;
using Matrix.Extensions.Client.Message;
using Matrix.Network.Resolver;
using Matrix.Xmpp;
using Matrix.Xmpp.Client;
using XTRemote.Core;
using XTRemote.Model;
using XTRemote.Server;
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
        /// <summary>
        /// One shared client. Its 30 second timeout has to outlast the panel reply timeout that the
        /// request after the panel leaves waits for.
        /// </summary>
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
            // Tests that follow rely on starting with no host, so this waits until every host is
            // gone.
            Assert.True(TestSupport.WaitUntil(() => !App.HostingManager.Hosts.Any()), "the host was not removed");
        }

        [Fact]
        public void ConnectRelaysActionsToThePanelAndDisconnectStops()
        {
            using (PanelStandIn panel = StartPanel())
            {
                var connection = new Connection("panel", Mac, "admin", "secret", XmppPassword);
                var states = new List<string>();
                // The list is locked here and while it is read below, so events raised on another
                // thread cannot change it during the check. Each entry records IsConnecting for
                // that property and IsConnected for any other.
                connection.PropertyChanged += (s, e) => { lock (states) states.Add(e.PropertyName + "=" + (e.PropertyName == "IsConnecting" ? connection.IsConnecting : connection.IsConnected)); };
                Assert.True(connection.Connect());
                Assert.True(TestSupport.WaitUntil(() => connection.IsConnected), "not connected");
                lock (states)
                    Assert.True(states.IndexOf("IsConnecting=True") >= 0 && states.IndexOf("IsConnecting=True") < states.IndexOf("IsConnected=True"), string.Join(" ", states));
                Uri address = connection.Address;
                Assert.Equal("localhost", address.Host);
                // Hosts take their port from 18020 to 18039. Step 91 expects that same port to be
                // handed out again.
                Assert.InRange(address.Port, 18020, 18039);

                // The query parameters come back as a JSON object with decoded values, so "x%20y"
                // arrives as "x y".
                Assert.Equal((HttpStatusCode.OK, "{\"a\":\"1\",\"b\":\"x y\"}"), Get(address, "/action/statusGet?a=1&b=x%20y"));
                Assert.Contains("\"message\" : \"" + panel.Token + "\"", Get(address, "/action/tokenGet").Item2);
                // An account with the panel's name on another domain is not the panel.
                using (var foreign = new XmppClient { Username = "001122334455", Password = XmppPassword, XmppDomain = "other.panel.example", Resource = "panel",
                    HostnameResolver = new StaticNameResolver("127.0.0.1", 5222, false), SaslHandler = new PanelStandIn.Plain() })
                {
                    foreign.ConnectAsync().GetAwaiter().GetResult();
                    foreign.SendMessageAsync(new Matrix.Xmpp.Client.Message { Type = MessageType.Chat, To = new Jid("ffeeddccbbaa", "xmpp.panel.example", "XTRemote"),
                        Body = "{\"UID\": \"x\", \"action\": \"jcmd/xmppAuth\", \"ret\": 1, \"data\": {\"token\":\"forged\",\"policy\":3,\"user\":\"admin\"}}" }).GetAwaiter().GetResult();
                    // The forged token must not reach tokenGet within 1.5 seconds. WaitUntil
                    // returning false is the passing case here.
                    Assert.False(TestSupport.WaitUntil(() => Get(address, "/action/tokenGet").Item2.Contains("forged"), 1500));
                }
                Assert.Equal((HttpStatusCode.OK, "{\"error\":\"unknown action: action/reboot\"}"), Get(address, "/action/reboot"));
                Assert.Contains("Policy 3 (admin), firmware 0.12.3.beta", Get(address, "/action/login").Item2);
                Assert.Contains("Policy 1 (user)", Get(address, "/setting/index1.htm").Item2);

                Disconnect(connection);
                Assert.False(connection.IsConnected);
                Assert.Null(connection.Address);
                Assert.Contains("IsConnected=False", states);
                // Pulling a port and pushing it back leaves the pool as it was. The port the
                // disconnect released must be the next one handed out.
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
                // The flag stays true once any change saw IsConnecting, because the later events
                // report it false.
                connection.PropertyChanged += (s, e) => wasConnecting |= connection.IsConnecting;
                Assert.True(connection.Connect());
                // Connect returns true even with a wrong password. The failure only shows once
                // connecting ends and the host list is empty.
                Assert.True(TestSupport.WaitUntil(() => wasConnecting && !connection.IsConnecting && !App.HostingManager.Hosts.Any()), "the failed host was kept");
                Assert.False(connection.IsConnected);
            }
        }

        [Fact]
        public void ActionsGive404BeforeTheTokenAndWithoutAReply()
        {
            // No panel signed in: no token arrives, so the interceptor refuses /action/ requests.
            var waiting = new Connection("panel", Mac, "admin", "secret", XmppPassword);
            // Two starts at once for one panel give one host.
            using (var both = new Barrier(2))
            {
                // The barrier releases both tasks together, so the two StartServer calls overlap.
                Task<IWebserver>[] starts = Enumerable.Range(0, 2).Select(i => Task.Run(() => { both.SignalAndWait(); return App.HostingManager.StartServer(waiting); })).ToArray();
                Assert.Same(starts[0].Result, starts[1].Result);
            }
            Assert.True(waiting.Connect());
            // Single fails if the overlapping starts left more than one host.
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
    

        [Fact]
        public void ProxyAnswersBadGatewayWhenTheTargetIsDown()
        {
            // The target on port 1 is taken to be down, so the proxy has nothing to forward to.
            using (var proxy = new HttpProxy("http://127.0.0.1:1/content/", "http://localhost:18041/"))
            {
                Assert.True(proxy.Start());
                Assert.Equal(HttpStatusCode.BadGateway, Get(new Uri("http://localhost:18041/"), "/setting/index1.htm").Item1);
            }
        }

        [Fact]
        public void MessagesAreJsonWithAnIdEach()
        {
            var client = new DataClient(MAC.TryParse(Mac, out MAC mac) ? mac : MAC.Empty, new XmppNetworkCredential(new NetworkCredential("admin", "secret"), XmppPassword));
            using (JsonDocument auth = JsonDocument.Parse(new AuthMessage(client).ToString()))
                Assert.Equal(("jcmd/xmppAuth", "admin", "secret"), (auth.RootElement.GetProperty("action").GetString(), auth.RootElement.GetProperty("user").GetString(), auth.RootElement.GetProperty("passwd").GetString()));
            var ids = new ConcurrentBag<string>();
            // 20000 messages created in parallel must all get different Uids. ConcurrentBag takes
            // the concurrent adds.
            Parallel.For(0, 20000, i => ids.Add(new DefaultMessage(client, "statusGet").Uid));
            Assert.Equal(20000, ids.Distinct().Count());
        }
    }
}
