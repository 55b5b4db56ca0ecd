namespace XTRemote.Network.Udp
{
    /// <summary>
    /// Represents the interface to the UDP sender class.
    /// </summary>
    public interface IUdpSender
    {
        /// <summary>
        /// Gets the port used by the <see cref="UdpSender"/> instance.
        /// </summary>
        int Port { get; }

        /// <summary>
        /// Sends a unicast message to a specified remote destination.
        /// </summary>
        /// <param name="hostName">The remote end point to send the message to.</param>
        /// <param name="msg">The message to send.</param>
        void UnicastMessage(string hostName, BroadcastMessage msg);

        /// <summary>
        /// Broadcasts a multicast message to all subnet destinations.
        /// </summary>
        /// <param name="msg">The message to send.</param>
        void BroadcastMessage(BroadcastMessage msg);
    }
}
