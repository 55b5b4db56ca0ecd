// Stand-in for the XMPP client library that XTRemote's Server/DataClient.cs uses (see Core.cs).
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reactive.Subjects;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Matrix.Network.Resolver;
using Matrix.Sasl;
using Matrix.Xml;
using Matrix.Xmpp.Sasl;

namespace Matrix.Xmpp.Client
{
    /// <summary>
    /// Connects, signs in through the SASL handler, binds the resource and then hands every
    /// incoming stanza to XmppXElementStreamObserver, on a reader thread of its own.
    /// </summary>
    public class XmppClient : IDisposable
    {
        private static readonly XNamespace Streams = "http://etherx.jabber.org/streams";
        private static readonly XNamespace Bind = "urn:ietf:params:xml:ns:xmpp-bind";
        private static readonly XNamespace Session = "urn:ietf:params:xml:ns:xmpp-session";
        private static readonly XNamespace Tls = "urn:ietf:params:xml:ns:xmpp-tls";

        private readonly Subject<SessionState> states = new Subject<SessionState>();
        private readonly Subject<XmppXElement> elements = new Subject<XmppXElement>();
        private readonly object writeLock = new object();
        private readonly ManualResetEventSlim closed = new ManualResetEventSlim(false);
        private TcpClient tcp;
        private Stream stream;
        private XmlReader reader;
        private int isDisposed;

        public string Username { get; set; }

        public string Password { get; set; }

        public string XmppDomain { get; set; }

        public int Port { get; set; } = 5222;

        public string Resource { get; set; }

        public StaticNameResolver HostnameResolver { get; set; }

        /// <summary>
        /// Stream compression is not implemented; a server offering it is signed in to without.
        /// </summary>
        public bool Compression { get; set; }

        public IAuthenticate SaslHandler { get; set; }

        public IObservable<SessionState> XmppSessionStateObserver => states;

        public IObservable<XmppXElement> XmppXElementStreamObserver => elements;

        public Task ConnectAsync(CancellationToken cancellationToken = default) => Task.Run(() => Connect(cancellationToken), cancellationToken);

        /// <summary>
        /// Closes the stream; when gracefully, it first waits up to timeout ms for the server to
        /// close its side.
        /// </summary>
        public Task DisconnectAsync(bool gracefully, int timeout) => Task.Run(() =>
        {
            if (stream == null)
                return;
            SetState(SessionState.Disconnecting);
            try
            {
                Write("</stream:stream>");
                if (gracefully)
                    closed.Wait(timeout);
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            Close();
        });

        public void Dispose()
        {
            if (Interlocked.Exchange(ref isDisposed, 1) == 0)
            {
                Close();
                states.OnCompleted();
                elements.OnCompleted();
            }
        }

        internal Task SendAsync(XElement element) => Task.Run(() => Write(element.ToString(SaveOptions.DisableFormatting)));

        /// <summary>
        /// For the SASL exchange, before the reader thread runs: sends one element and reads the
        /// server's answer.
        /// </summary>
        internal Task<XmppXElement> SendAndReadAsync(XElement element, CancellationToken cancellationToken) => Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            Write(element.ToString(SaveOptions.DisableFormatting));
            return ReadElement() ?? throw new IOException("The server closed the stream.");
        }, cancellationToken);

        private void Connect(CancellationToken cancellationToken)
        {
            if (SaslHandler == null)
                throw new InvalidOperationException("No SASL handler.");
            SetState(SessionState.Connecting);
            IPEndPoint endPoint = (HostnameResolver ?? new StaticNameResolver(XmppDomain, Port, false)).Resolve();
            tcp = new TcpClient(endPoint.AddressFamily);
            tcp.Connect(endPoint);
            stream = tcp.GetStream();
            SetState(SessionState.Connected);

            XmppXElement features = OpenStream();
            if (features.Element(Tls + "starttls")?.Element(Tls + "required") != null)
                throw new NotSupportedException("The server requires TLS.");
            SetState(SessionState.Authenticating);
            var mechanisms = new Mechanisms(features.Element(Mechanisms.Sasl + "mechanisms") ?? new XElement(Mechanisms.Sasl + "mechanisms"));
            XmppXElement result = SaslHandler.AuthenticateAsync(mechanisms, this, cancellationToken).GetAwaiter().GetResult();
            if (result.Name != Mechanisms.Sasl + "success")
                throw new AuthenticationException("The server refused the sign-in: " + result.ToString(SaveOptions.DisableFormatting));
            SetState(SessionState.Authenticated);

            features = OpenStream();
            SetState(SessionState.Binding);
            Write(new XElement(Message.Client + "iq", new XAttribute("type", "set"), new XAttribute("id", Id.GenerateShortGuid()),
                new XElement(Bind + "bind", string.IsNullOrEmpty(Resource) ? null : new XElement(Bind + "resource", Resource))).ToString(SaveOptions.DisableFormatting));
            XmppXElement bound = ReadElement();
            if ((string)bound?.Attribute("type") != "result")
                throw new IOException("The server refused to bind the resource.");
            SetState(SessionState.Binded);
            XElement session = features.Element(Session + "session");
            if (session != null && session.Element(Session + "optional") == null)
            {
                Write(new XElement(Message.Client + "iq", new XAttribute("type", "set"), new XAttribute("id", Id.GenerateShortGuid()),
                    new XElement(Session + "session")).ToString(SaveOptions.DisableFormatting));
                if ((string)ReadElement()?.Attribute("type") != "result")
                    throw new IOException("The server refused the session.");
            }
            SetState(SessionState.SessionStarted);
            new Thread(ReadStanzas) { IsBackground = true, Name = "XMPP reader" }.Start();
        }

        /// <summary>
        /// Sends a new stream header and returns the server's stream features.
        /// </summary>
        private XmppXElement OpenStream()
        {
            Write("<?xml version='1.0'?><stream:stream to='" + XmppDomain + "' version='1.0' xml:lang='en' xmlns='jabber:client' xmlns:stream='" + Streams + "'>");
            reader = XmlReader.Create(stream, new XmlReaderSettings { CloseInput = false, DtdProcessing = DtdProcessing.Prohibit, IgnoreComments = true });
            reader.MoveToContent();
            if (reader.NodeType != XmlNodeType.Element || reader.LocalName != "stream" || reader.NamespaceURI != Streams.NamespaceName)
                throw new IOException("The server sent no XMPP stream.");
            XmppXElement features = ReadElement();
            if (features?.Name != Streams + "features")
                throw new IOException("The server sent no stream features.");
            return features;
        }

        private void ReadStanzas()
        {
            try
            {
                XmppXElement element;
                while ((element = ReadElement()) != null)
                {
                    try
                    {
                        elements.OnNext(element);
                    }
                    catch (Exception)
                    {
                        // A failing subscriber does not end the stream.
                    }
                }
            }
            catch (Exception)
            {
                // The connection was closed or broken.
            }
            closed.Set();
            SetState(SessionState.Disconnected);
        }

        /// <summary>
        /// Reads the next child of the stream element. Null once the server closed its stream.
        /// </summary>
        private XmppXElement ReadElement()
        {
            while (true)
            {
                if (reader.NodeType == XmlNodeType.Element && reader.Depth == 1)
                {
                    XElement element = ReadNode(reader);
                    return element.Name == Message.Client + "message" ? new Message(element) : new XmppXElement(element);
                }
                if (!reader.Read() || reader.NodeType == XmlNodeType.EndElement && reader.Depth == 0)
                    return null;
            }
        }

        /// <summary>
        /// Builds the element the reader stands on and leaves the reader on its end, without
        /// reading ahead: the server may send nothing more until it gets an answer.
        /// </summary>
        private static XElement ReadNode(XmlReader reader)
        {
            var element = new XElement(XName.Get(reader.LocalName, reader.NamespaceURI));
            bool empty = reader.IsEmptyElement;
            if (reader.MoveToFirstAttribute())
            {
                do
                {
                    if (reader.NamespaceURI != "http://www.w3.org/2000/xmlns/")
                        element.SetAttributeValue(XName.Get(reader.LocalName, reader.NamespaceURI), reader.Value);
                }
                while (reader.MoveToNextAttribute());
                reader.MoveToElement();
            }
            while (!empty && reader.Read() && reader.NodeType != XmlNodeType.EndElement)
            {
                if (reader.NodeType == XmlNodeType.Element)
                    element.Add(ReadNode(reader));
                else if (reader.NodeType == XmlNodeType.Text || reader.NodeType == XmlNodeType.CDATA || reader.NodeType == XmlNodeType.SignificantWhitespace)
                    element.Add(new XText(reader.Value));
            }
            return element;
        }

        private void Write(string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            lock (writeLock)
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush();
            }
        }

        private void SetState(SessionState state)
        {
            if (Volatile.Read(ref isDisposed) == 0)
                states.OnNext(state);
        }

        private void Close()
        {
            tcp?.Close();
            closed.Set();
        }
    }
}
