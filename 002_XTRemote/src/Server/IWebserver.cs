using System;
using System.ComponentModel;
using XTRemote.Core;

namespace XTRemote.Server
{
    /// <summary>
    /// Represents the interface to a finite state machine that can handle an HTTP server session over remote backend .
    /// </summary>
    public interface IWebserver : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Occurs when the server is being started.
        /// </summary>
        event EventHandler Starting;

        /// <summary>
        /// Occurs when the HTTP Server has been started.
        /// </summary>
        event EventHandler Started;

        /// <summary>
        /// Occurs when the HTTP Server is about to stop
        /// </summary>
        event EventHandler Stopping;

        /// <summary>
        /// Occurs when the HTTP Server has stopped.
        /// </summary>
        event EventHandler Stopped;

        /// <summary>
        /// Occurs when the HTTP Server failed to start.
        /// </summary>
        event EventHandler Failed;

        /// <summary>
        /// Gets the MAC address.
        /// </summary>
        MAC MAC { get; }

        /// <summary>
        /// Gets the WAN address of the HTTP server.
        /// </summary>
        Uri Address { get; }

        /// <summary>
        /// Gets a value indicating whether the server instance is started.
        /// </summary>
        bool IsStarted { get; }

        /// <summary>
        /// Gets a value indicating whether the server instance is ready (after ongoing server connections have been terminated).
        /// </summary>
        bool IsReady { get; }

        /// <summary>
        /// Starts the web server behind this instance.
        /// </summary>
        /// <returns>True if the webserver was started. Otherwise false.</returns>
        bool StartServer();

        /// <summary>
        /// Stops the web server and disconnects from remote backend.
        /// </summary>
        void StopServer();
    }
}
