// Stand-in for the XMPP client library that XTRemote's Server/DataClient.cs uses (see Core.cs):
// SASL (RFC 4422) with the mechanisms PLAIN (RFC 4616), DIGEST-MD5 (RFC 2831) and ANONYMOUS
// (RFC 4505), the name resolver and the sending helpers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Matrix.Xml;
using Matrix.Xmpp.Client;
using Matrix.Xmpp.Sasl;

namespace Matrix.Xmpp.Sasl
{
    public enum SaslMechanism
    {
        Plain,
        DigestMd5,
        Anonymous,
    }

    /// <summary>
    /// The mechanisms the server offers in its stream features.
    /// </summary>
    public sealed class Mechanisms : XmppXElement
    {
        internal static readonly XNamespace Sasl = "urn:ietf:params:xml:ns:xmpp-sasl";

        internal Mechanisms(XElement other) : base(other) { }

        public bool SupportsMechanism(SaslMechanism mechanism) => Elements(Sasl + "mechanism").Any(e => e.Value == Name(mechanism));

        internal static string Name(SaslMechanism mechanism) =>
            mechanism == SaslMechanism.DigestMd5 ? "DIGEST-MD5" : mechanism.ToString().ToUpperInvariant();

        internal static XElement Auth(SaslMechanism mechanism, string data) =>
            new XElement(Sasl + "auth", new XAttribute("mechanism", Name(mechanism)), data);

        internal static XElement Response(string data) => new XElement(Sasl + "response", data);

        internal static string Encode(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
    }
}

namespace Matrix.Sasl
{
    /// <summary>
    /// Picks and runs a SASL mechanism; returns the server's success or failure element.
    /// </summary>
    public interface IAuthenticate
    {
        Task<XmppXElement> AuthenticateAsync(Mechanisms mechanisms, XmppClient xmppClient, CancellationToken cancellationToken);
    }

    public interface ISaslProcessor
    {
        Task<XmppXElement> AuthenticateClientAsync(XmppClient xmppClient, CancellationToken cancellationToken);
    }
}

namespace Matrix.Sasl.Plain
{
    public sealed class PlainProcessor : ISaslProcessor
    {
        public Task<XmppXElement> AuthenticateClientAsync(XmppClient xmppClient, CancellationToken cancellationToken) =>
            xmppClient.SendAndReadAsync(Mechanisms.Auth(SaslMechanism.Plain, Mechanisms.Encode("\0" + xmppClient.Username + "\0" + xmppClient.Password)), cancellationToken);
    }
}

namespace Matrix.Sasl.Anonymous
{
    public sealed class AnonymousProcessor : ISaslProcessor
    {
        public Task<XmppXElement> AuthenticateClientAsync(XmppClient xmppClient, CancellationToken cancellationToken) =>
            xmppClient.SendAndReadAsync(Mechanisms.Auth(SaslMechanism.Anonymous, null), cancellationToken);
    }
}

namespace Matrix.Sasl.Digest
{
    public sealed class DigestMd5Processor : ISaslProcessor
    {
        private static readonly Regex Field = new Regex("([A-Za-z-]+)=(?:\"((?:[^\"\\\\]|\\\\.)*)\"|([^,]*))");

        public async Task<XmppXElement> AuthenticateClientAsync(XmppClient xmppClient, CancellationToken cancellationToken)
        {
            XmppXElement challenge = await xmppClient.SendAndReadAsync(Mechanisms.Auth(SaslMechanism.DigestMd5, null), cancellationToken).ConfigureAwait(false);
            if (challenge.Name != Mechanisms.Sasl + "challenge")
                return challenge;
            Dictionary<string, string> fields = Field.Matches(Encoding.UTF8.GetString(Convert.FromBase64String(challenge.Value)))
                .Cast<Match>().GroupBy(m => m.Groups[1].Value).ToDictionary(g => g.Key, g => g.First().Groups[2].Success ? g.First().Groups[2].Value : g.First().Groups[3].Value);
            string realm = fields.TryGetValue("realm", out string r) ? r : xmppClient.XmppDomain;
            string nonce = fields.TryGetValue("nonce", out string n) ? n : string.Empty;
            string cnonce = Hex(Guid.NewGuid().ToByteArray());
            string digestUri = "xmpp/" + xmppClient.XmppDomain;
            const string nc = "00000001", qop = "auth";
            string response;
            using (MD5 md5 = MD5.Create())
            {
                byte[] secret = md5.ComputeHash(Encoding.UTF8.GetBytes(xmppClient.Username + ":" + realm + ":" + xmppClient.Password));
                byte[] a1 = secret.Concat(Encoding.UTF8.GetBytes(":" + nonce + ":" + cnonce)).ToArray();
                string ha1 = Hex(md5.ComputeHash(a1));
                string ha2 = Hex(md5.ComputeHash(Encoding.UTF8.GetBytes("AUTHENTICATE:" + digestUri)));
                response = Hex(md5.ComputeHash(Encoding.UTF8.GetBytes(ha1 + ":" + nonce + ":" + nc + ":" + cnonce + ":" + qop + ":" + ha2)));
            }
            string answer = string.Format(CultureInfo.InvariantCulture,
                "username=\"{0}\",realm=\"{1}\",nonce=\"{2}\",cnonce=\"{3}\",nc={4},qop={5},digest-uri=\"{6}\",response={7},charset=utf-8",
                xmppClient.Username, realm, nonce, cnonce, nc, qop, digestUri, response);
            XmppXElement result = await xmppClient.SendAndReadAsync(Mechanisms.Response(Mechanisms.Encode(answer)), cancellationToken).ConfigureAwait(false);
            // The second challenge carries the server's rspauth; an empty response completes it.
            if (result.Name == Mechanisms.Sasl + "challenge")
                result = await xmppClient.SendAndReadAsync(Mechanisms.Response(null), cancellationToken).ConfigureAwait(false);
            return result;
        }

        private static string Hex(byte[] bytes) => string.Concat(bytes.Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
    }
}

namespace Matrix.Network.Resolver
{
    /// <summary>
    /// Always the given host and port; the host name is resolved through DNS (and the hosts file).
    /// </summary>
    public sealed class StaticNameResolver
    {
        private readonly string hostname;
        private readonly int port;

        public StaticNameResolver(string hostname, int port, bool directTls)
        {
            if (directTls)
                throw new NotSupportedException("TLS is not supported.");
            this.hostname = hostname;
            this.port = port;
        }

        internal IPEndPoint Resolve()
        {
            IPAddress[] addresses = Dns.GetHostAddresses(hostname);
            IPAddress address = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addresses.First();
            return new IPEndPoint(address, port);
        }
    }
}

namespace Matrix.Extensions.Client.Presence
{
    public static class PresenceExtensions
    {
        public static Task SendPresenceAsync(this XmppClient xmppClient, Xmpp.Show show) =>
            xmppClient.SendAsync(new XElement(global::Matrix.Xmpp.Client.Message.Client + "presence", new XElement(global::Matrix.Xmpp.Client.Message.Client + "show", show.ToString().ToLowerInvariant())));
    }
}

namespace Matrix.Extensions.Client.Message
{
    public static class MessageExtensions
    {
        public static Task SendMessageAsync(this XmppClient xmppClient, global::Matrix.Xmpp.Client.Message message) => xmppClient.SendAsync(message);
    }
}
