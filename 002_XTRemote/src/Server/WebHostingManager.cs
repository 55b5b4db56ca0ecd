/*
 * Keeps at most one started web server per connection MAC, plus a stack of ports that servers can
 * take with PullPort and return with PushPort. StartServer reuses or creates and starts a server
 * under a lock. Remove drops and disposes a server, and once the manager is disposed, the Remove
 * that empties the map signals the waiting Dispose. Dispose stops every host and then blocks until
 * Remove has emptied the map.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using XTRemote.Core;
using XTRemote.Model;

namespace XTRemote.Server
{
    public sealed class WebHostingManager : IWebHostingManager, IDisposable
    {
        /// <summary>
        /// With PortBase 18020, the ports run from 18020 to 18039. They are pushed in ascending
        /// order, so the stack hands out 18039 first.
        /// </summary>
        private const int PortCount = 20;

        private const ushort PortBase = 18020;

        private readonly WaitSimulation disposeAwaiter;

        private readonly IDictionary<MAC, IWebserver> hosts;

        private readonly ConcurrentStack<ushort> availablePorts;

        /// <summary>
        /// Holds 0 while the manager is in use and 1 after Dispose. It is set once with
        /// CompareExchange and read with VolatileRead.
        /// </summary>
        private int isDisposed;

        public event LogMessageEventHandler LogMessage;

        public ReadOnlyCollection<IWebserver> Hosts
        {
            get
            {
                // Returns a snapshot copy, so later adds or removals do not change a list already
                // returned.
                return hosts.Values.ToList().AsReadOnly();
            }
        }

        public WebHostingManager()
            : base()
        {
            disposeAwaiter = new WaitSimulation();

            hosts = new ConcurrentDictionary<MAC, IWebserver>();

            availablePorts = new ConcurrentStack<ushort>();

            for (int i = 0; i < PortCount; ++i)
            {
                availablePorts.Push((ushort)(PortBase + i));
            }
        }

        public IWebserver StartServer(IConnection connection)
        {
            if (connection == null)
            {
                throw new ArgumentNullException(nameof(connection));
            }

            if (Thread.VolatileRead(ref isDisposed) != 0)
            {
                throw new ObjectDisposedException(nameof(WebHostingManager));
            }

            MAC mac = connection.MAC;

            IWebserver webserver;

            // Reuses the host already stored for this MAC. A new host is only stored after it
            // starts; the lock keeps a second call for the same MAC from starting another.
            lock (hosts)
            {
                webserver = hosts.TryGetValue(mac, out IWebserver h)
                    ? h
                    : new Webserver(this, connection, Log, false);

                if (webserver != null)
                {
                    if (webserver.IsStarted)
                    {
                        return webserver;
                    }

                    if (webserver.StartServer())
                    {
                        hosts[mac] = webserver;

                        return webserver;
                    }

                    // A server that fails to start is disposed, and the caller gets null.
                    webserver.Dispose();
                }
            }

            return null;
        }

        internal ushort PullPort()
        {
            if (Thread.VolatileRead(ref isDisposed) == 0)
            {
                if (availablePorts.TryPop(out ushort result))
                {
                    return result;
                }

                // Reached once all 20 ports have been pulled and none have been pushed back.
                throw new Exception("No more ports available.");
            }
            else
            {
                throw new ObjectDisposedException(nameof(WebHostingManager));
            }
        }

        internal void PushPort(ushort value)
        {
            // Checks neither disposal nor duplicates, so a port pushed twice sits on the stack
            // twice.
            availablePorts.Push(value);
        }

        internal void Remove(MAC mac)
        {
            if (hosts.TryGetValue(mac, out IWebserver webserver) &&
                hosts.Remove(mac) &&
                webserver != null)
            {
                webserver.Dispose();
                webserver = null;
            }

            // Wakes Dispose only after disposal has begun and the last host is gone.
            if (Thread.VolatileRead(ref isDisposed) != 0 &&
                hosts.Count == 0)
            {
                disposeAwaiter.Signal();
            }
        }

        private void Log(MAC connection, string message)
        {
            // Drops messages that have an empty MAC or null text.
            if (!MAC.IsEmpty(connection) && message != null)
            {
                // Copying the handler to a local keeps an unsubscribe between the null check and
                // the call from causing a null call.
                LogMessageEventHandler eventHandler = LogMessage;
                if (eventHandler != null)
                {
                    eventHandler(connection, message);
                }
            }
        }

        public void Dispose()
        {
            // Only the first call flips the flag and tears down, so later calls do nothing.
            if (Interlocked.CompareExchange(ref isDisposed, 1, 0) == 0)
            {
                if (hosts.Count > 0)
                {
                    foreach (IWebserver host in hosts.Values)
                    {
                        host.StopServer();
                    }

                    // Blocks until Remove has emptied the map and called Signal.
                    disposeAwaiter.WaitOne();
                }

                disposeAwaiter.Dispose();
            }
        }
    }
}
