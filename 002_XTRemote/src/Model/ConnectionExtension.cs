/*
 * Starts, stops and queries a web host for an IConnection through App.HostingManager, finding the
 * host by matching MAC. Connect stores Connection instances in a static map keyed by MAC and
 * subscribes to the host's lifecycle events. The handlers copy those events into the Connection's
 * IsConnecting and IsConnected flags. The Stopped handler unsubscribes and removes the entry, so a
 * later Connect for the same MAC can register again. With no HostingManager, each method reports
 * false or returns null.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using XTRemote.Core;
using XTRemote.Log;
using XTRemote.Server;

namespace XTRemote.Model
{
    public static class ConnectionExtension
    {
        /// <summary>
        /// Shared by all callers, with at most one entry per MAC.
        /// </summary>
        private static readonly IDictionary<MAC, Connection> connections = new ConcurrentDictionary<MAC, Connection>();

        public static bool Connect(this IConnection value)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));

            try
            {
                // The host found before starting is compared with the result, so an existing host
                // returned again is not subscribed twice.
                var oldWebHost = App.HostingManager?.Hosts.FirstOrDefault(h => h.MAC == value.MAC);
                var webHost = App.HostingManager?.StartServer(value);

                if (oldWebHost != webHost && webHost != null)
                    if (value is Connection connection && !connections.ContainsKey(value.MAC))
                    {
                        connections.Add(value.MAC, connection);
                        webHost.Started += OnWebserverStarted;
                        webHost.Starting += OnWebserverStarting;
                        webHost.Failed += OnWebserverFailed;
                        webHost.Stopped += OnWebserverStopped;
                    }

                // True whenever a host is returned, whether new or existing.
                return webHost != null;
            }
            catch (Exception ex)
            {
                // Errors are logged and reported as false rather than thrown.
                Logger.Add(ex);
            }

            return false;
        }
        public static bool Disconnect(this IConnection value)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));

            var webHost = App.HostingManager?.Hosts.FirstOrDefault(h => h.MAC == value.MAC);

            if (webHost != null)
            {
                // True only means a host was found and told to stop; IsConnected is cleared later
                // by the Stopped event.
                webHost.StopServer();
                return true;
            }
            else return false;
        }
        public static bool IsConnected(this IConnection value)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));

            var webHost = App.HostingManager?.Hosts.FirstOrDefault(h => h.MAC == value.MAC);

            // A host that exists but is not ready counts as not connected.
            return webHost != null && webHost.IsReady;
        }
        public static Uri GetAddress(this IConnection value)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));

            var webHost = App.HostingManager?.Hosts.FirstOrDefault(h => h.MAC == value.MAC);

            if (webHost != null)
            {
                return webHost.Address;
            }
            else return default;
        }

        private static void OnWebserverStarted(object sender, EventArgs e)
        {
            if(sender is IWebserver webHost && connections.TryGetValue(webHost.MAC, out var connection) && connection != null)
            {
                connection.IsConnected = true;
            }
        }
        private static void OnWebserverStarting(object sender, EventArgs e)
        {
            if (sender is IWebserver webHost && connections.TryGetValue(webHost.MAC, out var connection) && connection != null)
            {
                connection.IsConnecting = true;
            }
        }
        private static void OnWebserverFailed(object sender, EventArgs e)
        {
            if (sender is IWebserver webHost && connections.TryGetValue(webHost.MAC, out var connection) && connection != null)
            {
                // A failure clears only IsConnecting and leaves IsConnected as it was.
                connection.IsConnecting = false;
            }
        }
        private static void OnWebserverStopped(object sender, EventArgs e)
        {
            if (sender is IWebserver webHost && connections.TryGetValue(webHost.MAC, out var connection))
            {
                if (connection != null)
                {
                    connection.IsConnected = false;
                }

                webHost.Started -= OnWebserverStarted;
                webHost.Starting -= OnWebserverStarting;
                webHost.Failed -= OnWebserverFailed;
                webHost.Stopped -= OnWebserverStopped;

                // Dropping the entry lets a later Connect track this MAC again.
                connections.Remove(webHost.MAC);
            }
        }
    }
}
