using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using XTRemote.Core;
using XTRemote.Model;

namespace XTRemote.Server
{
    /// <summary>
    /// The local web server of one panel: an HttpProxy on http://localhost:{port}/ whose /action/
    /// requests go over XMPP to the panel and whose other requests go to the panel's web pages on
    /// the content server (the ContentUrl setting, {0} being the panel's firmware version).
    /// </summary>
    internal sealed class Webserver : IWebserver
    {
        private readonly object sync = new object();
        private readonly WebHostingManager manager;
        private readonly IConnection connection;
        private readonly LogMessageEventHandler log;
        private Dispatcher dispatcher;
        private DataClient client;
        private XmppInterceptor interceptor;
        private HttpProxy proxy;
        private ushort port;
        private bool isStarted;
        private bool isReady;
        private Uri address;
        private int isStopping;

        public event EventHandler Starting;
        public event EventHandler Started;
        public event EventHandler Stopping;
        public event EventHandler Stopped;
        public event EventHandler Failed;
        public event PropertyChangedEventHandler PropertyChanged;

        internal Webserver(WebHostingManager manager, IConnection connection, LogMessageEventHandler log, bool startImmediately)
        {
            this.manager = manager ?? throw new ArgumentNullException(nameof(manager));
            this.connection = connection ?? throw new ArgumentNullException(nameof(connection));
            this.log = log;
            MAC = connection.MAC;
            if (startImmediately)
                StartServer();
        }

        public MAC MAC { get; }

        public Uri Address { get => address; private set { address = value; InvokePropertyChanged(); } }

        public bool IsStarted { get => isStarted; private set { isStarted = value; InvokePropertyChanged(); } }

        public bool IsReady { get => isReady; private set { isReady = value; InvokePropertyChanged(); } }

        /// <summary>
        /// Returns once the local server listens. The panel session goes on after it and raises
        /// Starting, then Started or Failed; a failed session stops the server.
        /// </summary>
        public bool StartServer()
        {
            lock (sync)
            {
                if (IsStarted)
                    return true;
                port = manager.PullPort();
                client = new DataClient(MAC, new XmppNetworkCredential(connection.Username, connection.Password, connection.XmppPassword));
                interceptor = new XmppInterceptor(client);
                var local = new Uri(string.Format(CultureInfo.InvariantCulture, "http://localhost:{0}/", port));
                proxy = CreateProxy(DeviceFirmwareVersion.Empty, local);
                if (!proxy.Start())
                {
                    Log("The local server could not listen at " + local);
                    proxy.Dispose();
                    interceptor.Dispose();
                    client.Dispose();
                    manager.PushPort(port);
                    return false;
                }
                dispatcher = Dispatcher.FromThread(Thread.CurrentThread);
                isStopping = 0;
                Address = local;
                IsStarted = true;
                Log("The local server listens at " + local);
            }
            Task.Run(RunSession);
            return true;
        }

        public void StopServer()
        {
            lock (sync)
            {
                if (!IsStarted || Interlocked.Exchange(ref isStopping, 1) == 1)
                    return;
                Raise(() => Stopping?.Invoke(this, EventArgs.Empty));
                proxy.Dispose();
                interceptor.Dispose();
                client.Stop();
                client.Dispose();
                manager.PushPort(port);
                IsReady = false;
                IsStarted = false;
                Address = null;
                Log("The local server has stopped.");
            }
            // Remove disposes this instance, whose StopServer then returns at once.
            manager.Remove(MAC);
            Raise(() => Stopped?.Invoke(this, EventArgs.Empty));
        }

        public void Dispose() => StopServer();

        /// <summary>
        /// Signs in over XMPP and waits for the panel's token; the firmware version the panel
        /// reported then picks its web pages.
        /// </summary>
        private void RunSession()
        {
            // The manager keeps this host only once StartServer has returned, and a failed session
            // must find it there to remove it; ConnectionExtension.Connect attaches its handlers
            // after that, Stopped last. Without a dispatcher the events are raised on this thread,
            // so it waits for them, at most one second.
            SpinWait.SpinUntil(() => manager.Hosts.Contains(this) && (dispatcher != null || Stopped != null), 1000);
            Raise(() => Starting?.Invoke(this, EventArgs.Empty));
            DataClient session = client;
            bool ready = false;
            try
            {
                using (var done = new WaitSimulation())
                {
                    TokenChangedEventHandler onToken = (s, e) => done.Signal();
                    ExceptionThrownEventHandler onError = (s, e) => { Log(e.Exception.Message); done.Signal(); };
                    session.TokenChanged += onToken;
                    session.ExceptionThrown += onError;
                    if (session.Connect())
                        done.WaitOne((int)session.DefaultTimeout.TotalMilliseconds);
                    else
                        Log("The XMPP connection failed.");
                    session.TokenChanged -= onToken;
                    session.ExceptionThrown -= onError;
                }
                lock (sync)
                {
                    if (session.Token != null && IsStarted && Thread.VolatileRead(ref isStopping) == 0)
                    {
                        proxy.Dispose();
                        proxy = CreateProxy(session.Firmware, Address);
                        ready = proxy.Start();
                        IsReady = ready;
                    }
                }
            }
            catch (Exception e)
            {
                Log(e.Message);
            }
            if (ready)
            {
                Log("Connected to the panel, firmware " + session.Firmware + ", policy " + session.Policy + ".");
                Raise(() => Started?.Invoke(this, EventArgs.Empty));
            }
            else
            {
                Raise(() => Failed?.Invoke(this, EventArgs.Empty));
                StopServer();
            }
        }

        private HttpProxy CreateProxy(DeviceFirmwareVersion firmware, Uri local) =>
            new HttpProxy(string.Format(CultureInfo.InvariantCulture, Properties.Settings.Default.ContentUrl, firmware), local.ToString())
            {
                Interceptor = interceptor,
                TargetCredential = client.PanelCredential,
                Policy = client.Policy
            };

        /// <summary>
        /// Events go through the dispatcher of the thread StartServer was called on, if it has one,
        /// so that handlers attached right after StartServer returns see them.
        /// </summary>
        private void Raise(Action raise)
        {
            if (dispatcher != null && !dispatcher.HasShutdownStarted)
                dispatcher.BeginInvoke(DispatcherPriority.Normal, raise);
            else
                raise();
        }

        private void Log(string message) => log?.Invoke(MAC, message);

        private void InvokePropertyChanged([CallerMemberName] string name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
