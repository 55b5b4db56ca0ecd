/*
 * Holds one saved remote connection: its MAC, display name, the three credential strings, and the
 * live connecting, connected and address state. Each settable property raises PropertyChanged only
 * when its value actually changes. Handlers owned by a WPF DispatcherObject are called on that
 * object's thread. The connected state controls the other two: setting it recomputes Address and
 * clears IsConnecting.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace XTRemote.Model
{
    public sealed class Connection : IConnection
    {
        /// <summary>
        /// Assigned only in the constructors and never changed afterwards, so MAC raises no change
        /// notification. Collections can therefore use it as a stable key.
        /// </summary>
        private readonly Core.MAC mac;
        private string name;
        private string username;
        private string password;
        private string xmppPassword;
        private bool connected;
        private bool connecting;
        private Uri address;

        #region MAC
        public Core.MAC MAC => mac;
        #endregion MAC

        #region Name
        public string Name {
            get => name;
            set {
                // String inequality is by value, so assigning an equal string raises no event.
                if (name != value)
                {
                    name = value;
                    InvokePropertyChanged();
                }
            }
        }
        #endregion Name

        #region Username
        public string Username {
            get => username;
            set {
                if (username != value)
                {
                    username = value;
                    InvokePropertyChanged();
                }
            }
        }
        #endregion Username

        #region Password
        public string Password {
            get => password;
            set {
                if (password != value)
                {
                    password = value;
                    InvokePropertyChanged();
                }
            }
        }
        #endregion Password

        #region XmppPassword
        public string XmppPassword {
            get => xmppPassword;
            set {
                if (xmppPassword != value)
                {
                    xmppPassword = value;
                    InvokePropertyChanged();
                }
            }
        }
        #endregion XmppPassword

        #region IsConnected
        public bool IsConnected {
            get => connected;
            // Only code in this assembly sets this, so consumers can observe the state but cannot
            // change it.
            internal set {
                if (value != connected)
                {
                    connected = value;
                    InvokePropertyChanged();
                    // Address is derived, never set directly: it is computed by GetAddress when
                    // the connection comes up and reset to null when it drops. A listener
                    // therefore sees IsConnected change before Address does.
                    Address = connected ? this.GetAddress() : null;
                }

                // This runs even when the value did not change, so any call to this setter ends a
                // pending connect. For example, setting IsConnected to false while it is already
                // false still clears IsConnecting.
                IsConnecting = false;
            }
        }
        #endregion IsConnected

        #region IsConnecting
        public bool IsConnecting {
            get => connecting;
            internal set {
                if (value != connecting)
                {
                    connecting = value;
                    InvokePropertyChanged();
                }
            }
        }
        #endregion IsConnecting

        #region Address
        public Uri Address {
            get => address;
            private set {
                if (value != address)
                {
                    address = value;
                    InvokePropertyChanged();
                }
            }
        }
        #endregion Address

        #region PropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion PropertyChanged

        #region ctor
        /// <summary>
        /// Accepts the MAC as text. Null strings become empty, so the string properties start out
        /// non-null.
        /// </summary>
        internal Connection(string name, string mac, string user, string pass, string xmpp)
        {
            // If parsing fails, the MAC falls back to the default value instead of throwing. The
            // connection is still created, but ConnectionList rejects an empty MAC.
            if (!Core.MAC.TryParse(mac, out this.mac))
                this.mac = default;
            this.name = name ?? string.Empty;
            username = user ?? string.Empty;
            password = pass ?? string.Empty;
            xmppPassword = xmpp ?? string.Empty;
        }

        internal Connection(string name, Core.MAC mac, string user, string pass, string xmpp)
        {
            this.mac = mac;
            this.name = name ?? string.Empty;
            username = user ?? string.Empty;
            password = pass ?? string.Empty;
            xmppPassword = xmpp ?? string.Empty;
        }

        /// <summary>
        /// A null credential yields empty username, password and XMPP password instead of an
        /// exception.
        /// </summary>
        internal Connection(string name, Core.MAC mac, Server.XmppNetworkCredential credential)
        {
            this.name = name ?? string.Empty;
            this.mac = mac;
            username = credential?.UserName ?? string.Empty;
            password = credential?.Password ?? string.Empty;
            xmppPassword = credential?.XmppPassword ?? string.Empty;
        }
        #endregion ctor

        #region InvokePropertyChanged
        /// <summary>
        /// CallerMemberName fills in the calling property's name, so each setter raises the event
        /// for itself without passing a string.
        /// </summary>
        private void InvokePropertyChanged([CallerMemberName] string name = null)
        {
            var handler = PropertyChanged;
            if (handler is {})
            {
                // Each subscriber is called separately. A handler whose target is a
                // DispatcherObject owned by another thread is run synchronously through that
                // dispatcher at DataBind priority. Every other handler runs directly on the
                // calling thread.
                foreach (PropertyChangedEventHandler item in handler.GetInvocationList())
                    if (item.Target is System.Windows.Threading.DispatcherObject _dispatcher && !_dispatcher.CheckAccess())
                        _dispatcher.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.DataBind, item, this, new PropertyChangedEventArgs(name));
                    else
                        item(this, new PropertyChangedEventArgs(name));
            }
        }
        #endregion InvokePropertyChanged
    }
}
