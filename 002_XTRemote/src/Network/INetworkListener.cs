using System;

namespace XTRemote.Network
{
    /// <summary>
    /// Represents an interface that implements a network listener.
    /// </summary>
    public interface INetworkListener : IDisposable, IAsyncDisposable
    {
        /// <summary>
        /// Occurs when a remote unit has sent data to this listener.
        /// </summary>
        event MessageReceivedEventHandler MessageReceived;

        /// <summary>
        /// Gets a value indicating whether this <see cref="Udp.UdpListener"/> is running in background.
        /// </summary>
        bool IsRunning { get; }

        /// <summary>
        /// Starts listening for network messages on the background.
        /// </summary>
        /// <returns>System.Boolean.</returns>
        bool Start();

        /// <summary>
        /// Stops listening for udp messages on the background.
        /// </summary>
        void Stop();
    }
}
