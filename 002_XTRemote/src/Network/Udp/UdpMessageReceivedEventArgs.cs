using System;
using System.Collections.Immutable;
using System.Net;

namespace XTRemote.Network.Udp
{
	/// <summary>
	/// Message received event arguments.
	/// </summary>
	/// <seealso cref="System.EventArgs" />
	public class UdpMessageReceivedEventArgs : MessageReceivedEventArgs
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="UdpMessageReceivedEventArgs"/> class.
		/// </summary>
		/// <param name="message">The message.</param>
		/// <param name="from">From.</param>
		/// <param name="to">To.</param>
		internal UdpMessageReceivedEventArgs(byte[] message, IPEndPoint from, IPEndPoint to)
		{
			// Copying into an immutable array means handlers cannot change the bytes that other
			// handlers see.
			Message = message.ToImmutableArray();
			From = from;
			To = to;
		}
	}
}
