using System;
using System.Net;

namespace XTRemote.Network
{
    /// <summary>
    /// Represents an interface that implements a network client.
    /// </summary>
    public interface INetworkClient
    {
        /// <summary>
        /// Sends a message to the preset remote unit synchronously.
        /// </summary>
        /// <param name="data">The message to send.</param>
        /// <param name="timeout">The time in milliseconds to wait for a reply.</param>
        /// <param name="receiveOnCompleted">if set to <c>true</c> the methode waits until a reply is received.</param>
        /// <returns>System.Byte[].</returns>
        byte[] Send(byte[] data, TimeSpan timeout, bool receiveOnCompleted = false);

        /// <summary>
        /// Sends a message to the specified remote unit synchronously.
        /// </summary>
        /// <param name="destination">The remote end point to send the message to.</param>
        /// <param name="data">The request message to send.</param>
        /// <param name="timeout">The time in milliseconds to wait for a reply.</param>
        /// <param name="receiveOnCompleted">Waits until a reply is received.</param>
        /// <returns>The reply data.</returns>
        byte[] Send(IPEndPoint destination, byte[] data, TimeSpan timeout, bool receiveOnCompleted = false);
    }
}
