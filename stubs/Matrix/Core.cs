// Stand-in for the XMPP client library that XTRemote's Server/DataClient.cs uses (no registry serves
// it). Only the types and members that DataClient and DataClientExtension call, written from those
// calls: a plain XMPP client over TCP (RFC 6120) without TLS and stream compression.
using System;
using System.Linq;
using System.Xml.Linq;

namespace Matrix
{
    /// <summary>
    /// The states a client session goes through, in order.
    /// </summary>
    public enum SessionState
    {
        Disconnected,
        Connecting,
        Connected,
        Authenticating,
        Authenticated,
        Binding,
        Binded,
        SessionStarted,
        Disconnecting,
    }

    /// <summary>
    /// An XMPP address, user@server/resource.
    /// </summary>
    public sealed class Jid
    {
        public Jid(string user, string server, string resource)
        {
            User = string.IsNullOrEmpty(user) ? null : user;
            Server = server;
            Resource = string.IsNullOrEmpty(resource) ? null : resource;
        }

        public string User { get; }

        public string Server { get; }

        public string Resource { get; }

        internal static Jid Parse(string text)
        {
            if (string.IsNullOrEmpty(text))
                return null;
            int slash = text.IndexOf('/');
            string bare = slash < 0 ? text : text.Substring(0, slash);
            int at = bare.IndexOf('@');
            return new Jid(at < 0 ? null : bare.Substring(0, at), bare.Substring(at + 1), slash < 0 ? null : text.Substring(slash + 1));
        }

        public override string ToString() => (User == null ? "" : User + "@") + Server + (Resource == null ? "" : "/" + Resource);
    }

    public static class Id
    {
        /// <summary>
        /// A new Guid as 22 URL-safe Base64 characters.
        /// </summary>
        public static string GenerateShortGuid() =>
            Convert.ToBase64String(Guid.NewGuid().ToByteArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}

namespace Matrix.Xml
{
    /// <summary>
    /// One element of the XMPP stream.
    /// </summary>
    public class XmppXElement : XElement
    {
        public XmppXElement(XName name) : base(name) { }

        internal XmppXElement(XElement other) : base(other) { }

        /// <summary>
        /// Adds the child element {ns}name, holding value unless it is empty.
        /// </summary>
        public void AddTag(string ns, string name, string value) => Add(new XElement(XName.Get(name, ns), string.IsNullOrEmpty(value) ? null : value));

        public bool HasTag(string ns, string name) => Element(XName.Get(name, ns)) != null;
    }
}

namespace Matrix.Xmpp
{
    public enum MessageType
    {
        Normal,
        Chat,
        Groupchat,
        Headline,
        Error,
    }

    public enum Show
    {
        Chat,
    }
}

namespace Matrix.Xmpp.Chatstates
{
    public enum Chatstate
    {
        Active,
    }
}

namespace Matrix.Xmpp.Base
{
    using Matrix.Xml;

    /// <summary>
    /// The attributes every stanza has.
    /// </summary>
    public abstract class Stanza : XmppXElement
    {
        protected Stanza(XName name) : base(name) { }

        internal Stanza(XElement other) : base(other) { }

        public string Id { get => (string)Attribute("id"); set => SetAttributeValue("id", value); }

        public Jid From { get => Jid.Parse((string)Attribute("from")); set => SetAttributeValue("from", value?.ToString()); }

        public Jid To { get => Jid.Parse((string)Attribute("to")); set => SetAttributeValue("to", value?.ToString()); }
    }
}

namespace Matrix.Xmpp.Client
{
    using Matrix.Xmpp.Base;
    using Matrix.Xmpp.Chatstates;

    public class Message : Stanza
    {
        internal static readonly XNamespace Client = "jabber:client";
        private static readonly XNamespace Chatstates = "http://jabber.org/protocol/chatstates";

        public Message() : base(Client + "message") { }

        internal Message(XElement other) : base(other) { }

        /// <summary>
        /// A missing or unknown type is Normal.
        /// </summary>
        public MessageType Type
        {
            get => Enum.TryParse((string)Attribute("type"), true, out MessageType type) ? type : MessageType.Normal;
            set => SetAttributeValue("type", value.ToString().ToLowerInvariant());
        }

        public string Body { get => (string)Element(Client + "body"); set => SetElementValue(Client + "body", value); }

        public Chatstate Chatstate
        {
            get => Enum.TryParse(Elements().FirstOrDefault(e => e.Name.Namespace == Chatstates)?.Name.LocalName, true, out Chatstate state) ? state : default;
            set
            {
                Elements().Where(e => e.Name.Namespace == Chatstates).Remove();
                Add(new XElement(Chatstates + value.ToString().ToLowerInvariant()));
            }
        }
    }
}
