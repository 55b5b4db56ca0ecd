// Stand-in for a panel (a device, not rebuilt): it signs in to the XMPP server as the panel and
// answers the program's chat messages the way XTRemote's DataClient, Messages.cs and MessageResult
// expect. Every answer follows from the request and from the arguments it was started with.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reactive.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Matrix;
using Matrix.Extensions.Client.Message;
using Matrix.Sasl;
using Matrix.Sasl.Plain;
using Matrix.Xml;
using Matrix.Xmpp;
using Matrix.Xmpp.Client;
using Matrix.Xmpp.Sasl;

namespace XTRemote.Stubs.Panel
{
    public sealed class PanelStandIn : IDisposable
    {
        internal const string Domain = "xmpp.panel.example";
        private static readonly Regex Field = new Regex("\"([^\"]+)\"\\s*:\\s*\"([^\"]*)\"");

        private readonly string user;
        private readonly string password;
        private readonly string firmware;
        private readonly int policy;
        private readonly HashSet<string> actions;
        /// <summary>
        /// The token this panel hands out on a right sign-in.
        /// </summary>
        public string Token { get; } = Id.GenerateShortGuid();
        private readonly XmppClient client;

        /// <param name="mac">The panel's MAC, 12 hex digits with or without separators.</param>
        /// <param name="firmware">The firmware text, its name, a space and its version.</param>
        /// <param name="actions">The action names the panel knows besides firmwareGet.</param>
        public PanelStandIn(string mac, string user, string password, string xmppPassword, string firmware, int policy, IEnumerable<string> actions)
        {
            this.user = user;
            this.password = password;
            this.firmware = firmware;
            this.policy = policy;
            this.actions = new HashSet<string>(actions);
            client = new XmppClient
            {
                Username = mac.Replace(":", "").Replace("-", "").ToLowerInvariant(),
                Password = xmppPassword,
                XmppDomain = Domain,
                Resource = "panel",
                SaslHandler = new Plain(),
            };
            client.XmppXElementStreamObserver.Where(e => e is Message m && m.Type == MessageType.Chat && m.Body != null)
                .Subscribe(e => Answer((Message)e));
        }

        public Task StartAsync() => client.ConnectAsync();

        public void Dispose() => client.Dispose();

        private void Answer(Message request)
        {
            Dictionary<string, string> fields = Field.Matches(request.Body).Cast<Match>()
                .GroupBy(m => m.Groups[1].Value).ToDictionary(g => g.Key, g => g.First().Groups[2].Value);
            fields.TryGetValue("action", out string action);
            fields.TryGetValue("UID", out string uid);
            string data;
            if (action == "action/firmwareGet")
                data = "{\n\t\"xver\" : \"" + firmware + "\"\n}";
            else if (action == "jcmd/xmppAuth")
                data = fields.TryGetValue("user", out string u) && u == user && fields.TryGetValue("passwd", out string p) && p == password
                    ? "{\"token\":\"" + Token + "\",\"policy\":" + policy + ",\"user\":\"" + user + "\"}"
                    : null;
            else if (!fields.TryGetValue("token", out string t) || t != Token)
                data = "{\"error\":\"invalid token\"}";
            else if (action == null || !action.StartsWith("action/") || !actions.Contains(action.Substring(7)))
                data = "{\"error\":\"unknown action: " + action + "\"}";
            else
            {
                // The parameters of the request as a JSON object.
                fields.TryGetValue("post-data", out string parameters);
                data = "{" + string.Join(",", (parameters ?? "").Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(pair => pair.Split(new[] { '=' }, 2))
                    .Select(pair => "\"" + WebUtility.UrlDecode(pair[0]) + "\":\"" + (pair.Length > 1 ? WebUtility.UrlDecode(pair[1]) : "") + "\"")) + "}";
            }
            var answer = new Message { Id = Id.GenerateShortGuid(), Type = MessageType.Chat, To = request.From };
            answer.Body = "{\"UID\": \"" + uid + "\", \"action\": \"" + action + "\"" + (data == null ? ", \"ret\": 0" : ", \"ret\": 1, \"data\": " + data) + "}";
            answer.AddTag("urn:xmpp:hints", "no-copy", "");
            client.SendMessageAsync(answer);
        }

        /// <summary>
        /// Signs in with SASL PLAIN; the tests sign in other accounts with it too.
        /// </summary>
        public sealed class Plain : IAuthenticate
        {
            public Task<XmppXElement> AuthenticateAsync(Mechanisms mechanisms, XmppClient xmppClient, CancellationToken cancellationToken) =>
                new PlainProcessor().AuthenticateClientAsync(xmppClient, cancellationToken);
        }
    }

    public static class Program
    {
        /// <summary>
        /// Panel.exe MAC USER PASSWORD XMPPPASSWORD "FIRMWARE NAME VERSION" POLICY [ACTION ...]; runs until
        /// it is stopped.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 6 || !int.TryParse(args[5], out int policy))
            {
                Console.Error.WriteLine("usage: Panel.exe MAC USER PASSWORD XMPPPASSWORD \"FIRMWARE\" POLICY [ACTION ...]");
                return 2;
            }
            using (var panel = new PanelStandIn(args[0], args[1], args[2], args[3], args[4], policy, args.Skip(6)))
            {
                panel.StartAsync().GetAwaiter().GetResult();
                Console.WriteLine("Panel " + args[0] + " signed in.");
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
