using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace XTRemote.Network.Udp
{
	/// <summary>
	/// Implementation of the <see cref="INetworkClient"/> interface for the UDP protocol.
	/// </summary>
	[System.Diagnostics.DebuggerDisplay("{ToString()}")]
	public class UdpClient : UdpServer, INetworkClient
	{
		/// <summary>
		/// Gets the remote endpoint.
		/// </summary>
		/// <value>
		/// The remote endpoint.
		/// </value>
		public IPEndPoint RemoteEndpoint { get; private set; }

		/// <summary>
		/// Initializes a new instance of the <see cref="UdpClient"/> class.
		/// </summary>
		/// <param name="remoteAddress">The remote address.</param>
		/// <param name="remotePort">The remote port.</param>
		public UdpClient(IPAddress remoteAddress, int remotePort) :
			this(new IPEndPoint(IPAddress.Any, 0), new IPEndPoint(remoteAddress, remotePort))
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="UdpClient"/> class.
		/// </summary>
		/// <param name="remoteEndPoint">The remote end point.</param>
		/// <exception cref="ArgumentNullException">remoteEndPoint</exception>
		public UdpClient(IPEndPoint remoteEndPoint) :
			this(new IPEndPoint(IPAddress.Any, 0), remoteEndPoint)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="UdpClient"/> class.
		/// </summary>
		/// <param name="localEndpoint">The local endpoint.</param>
		/// <param name="remoteEndPoint">The remote end point.</param>
		/// <exception cref="ArgumentNullException">
		/// localEndpoint
		/// or
		/// remoteEndPoint
		/// </exception>
		public UdpClient(IPEndPoint localEndpoint, IPEndPoint remoteEndPoint) :
			base(localEndpoint)
		{
			if(localEndpoint == null)
				throw new ArgumentNullException(nameof(localEndpoint));
			if(remoteEndPoint == null)
				throw new ArgumentNullException(nameof(remoteEndPoint));

			RemoteEndpoint = remoteEndPoint;
			// A client starts without a listener. The first send binds the local endpoint itself,
			// so Start has to release that socket before the listener thread binds it again.
			canListen = false;
		}

		/// <summary>
		/// Starts this instance.
		/// </summary>
		public new bool Start()
		{
			// This hides the base Start instead of overriding it. A call through a UdpServer
			// reference still throws when already running, while this one returns false.
			if(!IsRunning)
			{
				return base.Start();
			}
			return false;
		}

		/// <summary>
		/// Called when a message is received.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="UdpMessageReceivedEventArgs"/> instance containing the event data.</param>
		private void OnMessageReceived(object sender, UdpMessageReceivedEventArgs e)
		{
			InvokeMessageReceived(e.Message.ToArray(), (IPEndPoint)e.From, (IPEndPoint)e.To);
		}
		/// <summary>
		/// Sends the specified data.
		/// </summary>
		/// <param name="data">The data.</param>
		/// <param name="timeout">The timeout.</param>
		/// <param name="receiveOnCompleted">if set to <c>true</c> [receive on completed].</param>
		/// <returns></returns>
		public byte[] Send(byte[] data, TimeSpan timeout = default, bool receiveOnCompleted = false)
		{
			return Send(RemoteEndpoint, data, timeout, receiveOnCompleted);
		}

		/// <summary>
		/// Sends the specified destination.
		/// </summary>
		/// <param name="destination">The destination.</param>
		/// <param name="data">The data.</param>
		/// <param name="timeout">The timeout.</param>
		/// <param name="receiveOnCompleted">if set to <c>true</c> [receive on completed].</param>
		/// <returns></returns>
		/// <exception cref="ArgumentNullException">
		/// destination
		/// or
		/// data
		/// </exception>
		/// <exception cref="InvalidOperationException">data is empty</exception>
		public byte[] Send(IPEndPoint destination, byte[] data, TimeSpan timeout = default, bool receiveOnCompleted = false)
		{
			if (destination == null)
				throw new ArgumentNullException(nameof(destination));
			if (data == null)
				throw new ArgumentNullException(nameof(data));
			if (data.Length == 0)
				throw new InvalidOperationException("data is empty");

			if (receiveOnCompleted)
			{
				// While the listener thread runs, no second receive is issued. The reply comes
				// from the listener through the one-time handler, which clears itself so only the
				// first datagram is captured. It is set before sending, so a fast reply is not
				// missed, and cleared after a wait that elapsed.
				if (IsRunning)
				{
					byte[] result = null;
					using (var awaiter = new WaitSimulation())
					{
						OneTimeMessageReceived = (s, e) =>
						{
							OneTimeMessageReceived = null;
							result = e.Message.ToArray();
							awaiter.Signal();
						};
						Send(data, destination);
						// A default timeout waits without limit. If a finite wait elapses, result
						// is still null.
						if (timeout == default)
						{
							awaiter.WaitOne();
						}
						else
						{
							awaiter.WaitOne((int)timeout.TotalMilliseconds);
						}
						OneTimeMessageReceived = null;

						return result;
					}
				}
				// Without a listener, the reply is read directly from the socket that the send
				// creates.
				Send(data, destination);
				return ReceiveFrom(destination, timeout);
			}
			Send(data, destination);
			return null;
		}

		/// <summary>
		/// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
		/// </summary>
		public override void Dispose()
		{
			// Stopping first lets the listener thread leave its wait and release its socket before
			// the base disposes shared state.
			if (IsRunning)
			{
				Stop();
			}
			base.Dispose();
		}

		/// <summary>
		/// Returns a <see cref="string"/> that represents this instance.
		/// </summary>
		/// <returns>
		/// A <see cref="string"/> that represents this instance.
		/// </returns>
		public override string ToString()
		{
			return RemoteEndpoint?.ToString() ?? "<Empty>";
		}
	}
}
