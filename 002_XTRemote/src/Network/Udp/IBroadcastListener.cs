using System;

namespace XTRemote.Network.Udp
{
    /// <summary>
    /// Represents the delegate function that is called when the <see cref="UDPBroadcastListener"/> instance received an broadcast message.
    /// </summary>
    /// <param name="msg">Contains detailed information about the received message.</param>
    public delegate void CommandReceived(BroadcastMessage msg);

    /// <summary>
    /// Represents an interface to a BroadcastListener instance.
    /// </summary>
    public interface IBroadcastListener : IDisposable
    {
        /// <summary>
        /// Gets the port used by <see cref="IBroadcastListener" /> of this instance.
        /// </summary>
        int Port { get; }

        /// <summary>
        /// Occurs when a remote unit has sent data to this listener.
        /// </summary>
        event CommandReceived CommandReceived;
    }
}
