using System;
using System.Net;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using Matrix;
using Matrix.Extensions.Client.Message;
using Matrix.Extensions.Client.Presence;
using Matrix.Sasl;
using Matrix.Sasl.Anonymous;
using Matrix.Sasl.Digest;
using Matrix.Sasl.Plain;
using Matrix.Xml;
using Matrix.Xmpp;
using Matrix.Xmpp.Base;
using Matrix.Xmpp.Chatstates;
using Matrix.Xmpp.Client;
using Matrix.Xmpp.Sasl;
using Matrix.Network.Resolver;
using XTRemote.Core;
using XTRemote.Log;

namespace XTRemote.Server
{
    /// <summary>
    /// Chat link to one panel. Both addresses are derived from the panel's MAC, and replies are
    /// matched by user and domain parts.
    /// </summary>
    internal class DataClient : IDisposable
    {
        private readonly string panel;
        private readonly string xmppUsername;
        private readonly string xmppPassword;
        private readonly string panelUsername;
        private readonly string panelPassword;
        private XmppClient client;

        #region Events

        public event StateChangedEventHandler StateChanged;

        public event DataMessageReceivedEventHandler MessageReceived;

        public event TokenChangedEventHandler TokenChanged;

        public event ExceptionThrownEventHandler ExceptionThrown;

        #endregion

        #region Properties

        internal Jid Panel { get; private set; }

        internal Jid Client { get; private set; }

        internal NetworkCredential PanelCredential { get; private set; }

        internal string Token { get; private set; }

        internal XTPolicy Policy { get; private set; }

        internal DeviceFirmwareVersion Firmware { get; private set; }

        internal bool IsConnected { get; private set; }

        internal TimeSpan DefaultTimeout { get; set; } = Constants.DefaultXmppTimeout;

        #endregion

        internal DataClient(MAC target, XmppNetworkCredential credential)
        {
            Firmware = DeviceFirmwareVersion.Empty;

            // The sign-in name is the MAC's complement, lowercased with colons removed; a text
            // like 0A:1B:2C:3D:4E:5F is reduced the same way to 0a1b2c3d4e5f.
            this.xmppUsername = target.ToComplement().ToString().ToLowerInvariant().Replace(":", string.Empty);
            this.xmppPassword = credential.XmppPassword;
            this.Client = new Jid(xmppUsername, "xmpp.panel.example", Constants.ClientResource);

            this.panel = target.ToString().ToLowerInvariant().Replace(":", string.Empty);
            this.Panel = new Jid(panel, "xmpp.panel.example", "panel");
            this.panelUsername = credential.UserName;
            this.panelPassword = credential.Password;
            this.PanelCredential = new NetworkCredential(panelUsername, panelPassword);
        }

        #region Destructor

        ~DataClient() => Dispose();

        #endregion

        #region Methods

        /// <summary>
        /// Replaces the token silently; TokenChanged is raised only when an auth reply is parsed.
        /// </summary>
        internal void SetToken(string token) => this.Token = token;

        internal bool Connect()
        {
            // Once a client object exists, even after a failed attempt, this returns false until
            // Dispose clears it.
            if (this.client == null)
            {
                try
                {
                    this.client = new XmppClient
                    {
                        Username = this.xmppUsername,
                        Password = this.xmppPassword,
                        XmppDomain = "xmpp.panel.example",
                        Port = 5222,
                        HostnameResolver = new StaticNameResolver("xmpp.panel.example", 5222, false),
                        Compression = true,
                        SaslHandler = new SaslHandler(),
                        Resource = Constants.ClientResource
                    };
                    // Subscribed before ConnectAsync so that state changes and stanzas arriving
                    // during the connect are not missed.
                    this.client.XmppSessionStateObserver.Subscribe(OnSessionStateChanged);
                    this.client.XmppXElementStreamObserver
                        .Where(e => e is Matrix.Xmpp.Client.Message message && message.Type == MessageType.Chat)
                        .Subscribe(OnIncomingChatMessage) // to handle Messages with Chat-type received
                        ;
                    this.client.ConnectAsync().GetAwaiter().GetResult();
                    this.client.SendPresenceAsync(Matrix.Xmpp.Show.Chat).GetAwaiter().GetResult();
                    // Set before the two requests below, because SendMessage drops anything sent
                    // while not connected.
                    this.IsConnected = true;
                    // The firmware request goes first; both replies are consumed in
                    // IsMessageResultHandled.
                    this.SendMessage(new DefaultMessage(this, "firmwareGet"));
                    this.SendMessage(new AuthMessage(this));
                    return true;
                }
                catch (Exception)
                {
                    // Stop only acts when IsConnected is true, so this forces a disconnect and the
                    // token/policy reset after a partial connect.
                    this.IsConnected = true;
                    this.Stop();
                }
            }
            return false;
        }

        internal void Stop()
        {
            if (this.IsConnected)
            {
                if (this.client != null)
                {
                    try
                    {
                        // Disconnect errors are swallowed so that the state reset below always
                        // runs.
                        this.client.DisconnectAsync(true, 2000).GetAwaiter().GetResult();
                    }
                    catch { }
                }
                this.Token = null;
                this.Policy = XTPolicy.Unknown;
                this.IsConnected = false;
            }
        }

        internal void SendMessage(Message message)
        {
            if (this.IsConnected)
            {
                SendMessageAsync(message).GetAwaiter().GetResult();
            }
        }

        internal Task SendMessageAsync(Message message)
        {
            if (this.IsConnected)
            {
                // Msg adds the no-copy and private tags to every outgoing message.
                var msg = new Msg() { Id = Matrix.Id.GenerateShortGuid(), Type = MessageType.Chat, From = this.Client, To = this.Panel, Chatstate = Chatstate.Active, Body = message.ToString() };
                return this.client.SendMessageAsync(msg);
            }
            // When not connected, nothing is sent and a completed task is returned, so awaiting
            // callers carry on.
            return Task.Run(() => { });
        }

        #endregion

        #region IDispose

        public void Dispose()
        {
            if (this.client != null)
            {
                this.client.Dispose();
                this.client = null;
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Handlers get only the state's name as text.
        /// </summary>
        private void OnSessionStateChanged(SessionState state) => StateChanged?.Invoke(this, new StateChangedEventArgs(state.ToString()));

        private static void DebugLog(XmppXElement xmlMessage)
        {
        }

        private void OnIncomingChatMessage(XmppXElement xmlMessage)
        {
            try
            {
                if (xmlMessage is Matrix.Xmpp.Client.Message msg)
                {
                    var from = msg.From;
                    var to = msg.To;
                    var body = msg.Body;
                    if (body != null)
                    {
                        // The sender's user and domain and the recipient's user are compared; the
                        // resource is not checked here.
                        if (from.User == this.Panel.User && from.Server == this.Panel.Server && to.User == this.Client.User)
                        {
                            // A full address means a direct reply to this client; a bare one is
                            // treated as a broadcast.
                            if (to.IsFullJid())
                            {
                                // A missing no-copy hint is only logged, and the message is still
                                // processed.
                                if (!xmlMessage.HasTag("urn:xmpp:hints", "no-copy"))
                                {
                                    Logger.Add(XTRemote.Log.LogentryType.Warning, "\"urn:xmpp:hints|no-copy\"-tag is missing");
                                }
                                var responseMsg = MessageResult.Parse(body);
                                if (responseMsg != null)
                                {
                                    if (!IsMessageResultHandled(responseMsg))
                                    {
                                        InvokeMessageReceived(new DataMessageReceivedEventArgs(responseMsg));
                                    }
                                }
                                else
                                {
                                    InvokeException(new Exception("Message could not have been parsed."));
                                }
                            }
                            else
                            {
                                var broadcastMsg = MessageResult.Parse(body);
                                HandleBroadcastMessage(broadcastMsg);
                            }
                        }
                        else
                        {
                            InvokeException(new Exception("Message was sent to an invalid user."));
                        }
                    }
                    else
                    {
                        InvokeException(new Exception("Message body was null."));
                    }
                }
            }
            catch (AuthException ex)
            {
                InvokeException(ex);
            }
        }

        private void HandleBroadcastMessage(MessageResult msg)
        {
        }

        private bool IsMessageResultHandled(MessageResult response)
        {
            switch (response.Action)
            {
                case "jcmd/xmppAuth":
                    // Null data on the auth reply means the panel rejected the credentials.
                    if (response.Data == null)
                    {
                        throw new AuthException("Invalid username and/or password.");
                    }
                    break;
                case "action/firmwareGet":
                    // Firmware is taken only once. Later firmwareGet replies return false and
                    // reach MessageReceived.
                    if (this.Firmware.IsEmpty)
                    {
                        // Any missing piece falls back to an empty string, and TryParse then
                        // decides; a failed parse returns false.
                        var firmware = response.Data.Intermediate("xver\" : \"", "\"", true)?.AfterFirst(" ") ?? string.Empty;
                        if (DeviceFirmwareVersion.TryParse(firmware, out var firmwareVersion))
                        {
                            this.Firmware = firmwareVersion;
                            return true;
                        }
                    }
                    return false;
                default:
                    return false;
            }

            // Reached only for an auth reply with data. Token and policy must both be present,
            // otherwise the credentials count as rejected.
            var token = response.Data.Intermediate("\"token\":\"", "\"", true);
            var policy = response.Data.Intermediate("\"policy\":", ",", true);
            if (!string.IsNullOrEmpty(token) && int.TryParse(policy, out int policyValue))
            {
                this.Token = token;
                // Any integer is cast as it is, with no range check against XTPolicy.
                this.Policy = (XTPolicy)(policyValue);
                InvokeTokenChanged(this.Token);
            }
            else
            {
                throw new AuthException("Invalid username and/or password.");
            }

            return true;
        }

        private void InvokeMessageReceived(DataMessageReceivedEventArgs args)
        {
            if (args == null)
            {
                throw new ArgumentNullException(nameof(args));
            }
            // A local copy keeps the list stable if handlers unsubscribe during the loop.
            var handler = MessageReceived;
            if (handler != null)
            {
                // Thread-safe invocation of handlers (also handlers with synchronization context)
                foreach (DataMessageReceivedEventHandler singlecastHandler in handler.GetInvocationList())
                {
                    // Dispatcher.Invoke blocks this thread until the UI handler returns. Handlers
                    // with no DispatcherObject target run on the receiving thread.
                    if (singlecastHandler.Target is DispatcherObject dispatcherObject &&
                        !dispatcherObject.CheckAccess())
                    {
                        dispatcherObject.Dispatcher.Invoke(DispatcherPriority.DataBind, singlecastHandler, this, new object[] { args });
                    }
                    else
                    {
                        singlecastHandler.Invoke(this, args);
                    }
                }
            }
        }

        private void InvokeTokenChanged(string token)
        {
            var handler = TokenChanged;
            if (handler != null)
            {
                // Thread-safe invocation of handlers (also handlers with synchronization context)
                var invocations = handler.GetInvocationList();
                var args = new TokenChangedEventArgs(token);
                foreach (TokenChangedEventHandler singlecastHandler in invocations)
                {
                    if (singlecastHandler.Target is DispatcherObject dispatcherObject &&
                        !dispatcherObject.CheckAccess())
                    {
                        dispatcherObject.Dispatcher.Invoke(DispatcherPriority.DataBind, singlecastHandler, this, new object[] { args });
                    }
                    else
                    {
                        singlecastHandler.Invoke(this, args);
                    }
                }
            }
        }

        private void InvokeException(Exception exception)
        {
            var handler = ExceptionThrown;
            // With no subscriber the exception is dropped.
            if (handler != null)
            {
                // Thread-safe invocation of handlers (also handlers with synchronization context)
                var invocations = handler.GetInvocationList();
                var args = new ExceptionThrownEventArgs(exception);
                foreach (ExceptionThrownEventHandler singlecastHandler in invocations)
                {
                    if (singlecastHandler.Target is DispatcherObject dispatcherObject &&
                        !dispatcherObject.CheckAccess())
                    {
                        dispatcherObject.Dispatcher.Invoke(DispatcherPriority.DataBind, singlecastHandler, this, new object[] { args });
                    }
                    else
                    {
                        singlecastHandler.Invoke(this, args);
                    }
                }
            }
        }

        #endregion

        #region Nested Classes

        private sealed class Msg : Matrix.Xmpp.Client.Message
        {
            internal Msg()
            {
                base.AddTag("urn:xmpp:hints", "no-copy", "");
                base.AddTag("urn:xmpp:carbons:2", "private", "");
            }
        }

        /// <summary>
        /// Picks DigestMd5 first, then Plain, and falls back to Anonymous when neither is offered.
        /// </summary>
        private sealed class SaslHandler : IAuthenticate
        {
            public async Task<XmppXElement> AuthenticateAsync(Mechanisms mechanisms, XmppClient xmppClient, System.Threading.CancellationToken cancellationToken)
            {
                ISaslProcessor saslProcessor = null;

                if (mechanisms.SupportsMechanism(SaslMechanism.DigestMd5))
                {
                    saslProcessor = new DigestMd5Processor();
                }
                else if (mechanisms.SupportsMechanism(SaslMechanism.Plain))
                {
                    saslProcessor = new PlainProcessor();
                }
                else
                {
                    saslProcessor = new AnonymousProcessor();
                }

                return await saslProcessor.AuthenticateClientAsync(xmppClient, cancellationToken);
            }
        }

        #endregion
    }
}
