using System;
using System.Collections.Specialized;
using System.Windows.Threading;
using XTRemote.Log;
using XTRemote.Model;
using XTRemote.Server;

namespace XTRemote
{
    /// <summary>
    /// The program's start: finds devices on the local network and, given an XTRemote: link,
    /// opens the remote session to its panel. Runs until Ctrl+C.
    /// </summary>
    public static class App
    {
        internal static WebHostingManager HostingManager { get; } = new WebHostingManager();

        public static int Main(string[] args)
        {
            Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
            Logger.NewLogentry += e => Console.WriteLine(e);
            HostingManager.LogMessage += (mac, message) => Logger.Add(LogentryType.Information, "{0}: {1}", mac, message);
            var connections = new ConnectionList();
            var devices = new AutomaticDeviceList(dispatcher);
            ((INotifyCollectionChanged)devices).CollectionChanged += OnDevicesChanged;
            devices.Resume();
            if (args.Length > 0)
                dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => Open(connections, args[0])));
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(dispatcher.InvokeShutdown)); };
            Dispatcher.Run();
            foreach (IConnection connection in connections)
                connection.Disconnect();
            HostingManager.Dispose();
            try
            {
                devices.Dispose();
            }
            catch (Exception e)
            {
                // Its Dispose needs WPF's PresentationFramework, which is missing outside Windows;
                // the discovery listener's thread would then keep the process alive.
                Logger.Add(LogentryType.Warning, "The device list could not be disposed: {0}", e.Message);
                Environment.Exit(0);
            }
            return 0;
        }

        /// <summary>
        /// Opens XTRemote://USER:PASSWORD@MAC?xmpp=XMPPPASSWORD, the MAC written with dashes.
        /// </summary>
        private static void Open(ConnectionList connections, string link)
        {
            try
            {
                var uri = new Uri(link);
                string[] user = uri.UserInfo.Split(new[] { ':' }, 2);
                string xmpp = uri.Query.StartsWith("?xmpp=", StringComparison.OrdinalIgnoreCase) ? uri.Query.Substring(6) : string.Empty;
                var connection = new Connection(uri.Host, uri.Host, Uri.UnescapeDataString(user[0]),
                    Uri.UnescapeDataString(user.Length > 1 ? user[1] : string.Empty), Uri.UnescapeDataString(xmpp));
                connections.Add(connection);
                connection.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName == nameof(Connection.Address) && connection.IsConnected)
                        Logger.Add("Connected to {0}: {1}", connection.MAC, connection.Address);
                };
                connection.Connect();
            }
            catch (Exception e)
            {
                Logger.Add(LogentryType.Error, "The link could not be opened: {0}", e.Message);
            }
        }

        private static void OnDevicesChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            foreach (DeviceModel device in e.NewItems ?? Array.Empty<DeviceModel>())
                Logger.Add("Device found: {0}, address {1}, type {2}, firmware {3}", device.MAC, device.Address, device.DeviceType, device.DeviceFirmware);
            foreach (DeviceModel device in e.OldItems ?? Array.Empty<DeviceModel>())
                Logger.Add("Device removed: {0}, address {1}, type {2}, firmware {3}", device.MAC, device.Address, device.DeviceType, device.DeviceFirmware);
        }
    }
}
