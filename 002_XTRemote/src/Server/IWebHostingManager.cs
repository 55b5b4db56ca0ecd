using System;
using System.Collections.ObjectModel;
using XTRemote.Core;
using XTRemote.Model;

namespace XTRemote.Server
{
    /// <summary>
    /// Provides functionality for managing an HTTP server.
    /// </summary>
    public interface IWebHostingManager : IDisposable
    {
        /// <summary>
        /// Occurs when a new log message is available on the server side.
        /// </summary>
        event LogMessageEventHandler LogMessage;

        /// <summary>
        /// Gets a read-only snapshot of the started webservers.
        /// </summary>
        ReadOnlyCollection<IWebserver> Hosts { get; }

        /// <summary>
        /// Starts and returns the HTTP server for the given connection.
        /// </summary>
        /// <param name="connection">The connection information used to start the server.</param>
        /// <returns>The started or reused server instance.</returns>
        IWebserver StartServer(IConnection connection);
    }
}
