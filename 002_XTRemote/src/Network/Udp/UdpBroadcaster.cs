using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace XTRemote.Network.Udp
{
	/// <summary>
	/// Default implementation of <see cref="IUdpSender"/> for client/server communication.
	/// </summary>
	public class UdpBroadcaster : IUdpSender
	{
		/// <summary>
		/// Gets the port.
		/// </summary>
		/// <value>
		/// The port.
		/// </value>
		public int Port { get; private set; }

		/// <summary>
		/// Initializes a new instance of the <see cref="UdpBroadcaster"/> class.
		/// </summary>
		/// <param name="port">The port.</param>
		public UdpBroadcaster(int port)
		{
			Port = port;
		}

		/// <summary>
		/// Unicast message to specific client/server.
		/// </summary>
		/// <param name="hostName"></param>
		/// <param name="msg"></param>
		/// <returns></returns>
		public void UnicastMessage(string hostName, BroadcastMessage msg)
		{
			// Unicast and broadcast both use the port given at construction.
			SendMessage(msg, Port, hostName);
		}

		/// <summary>
		/// Broadcast message to entire UDP network.
		/// </summary>
		/// <param name="msg"></param>
		/// <returns></returns>
		public void BroadcastMessage(BroadcastMessage msg)
		{
			SendMessage(msg, Port);
		}

		/// <summary>
		/// Sends the message.
		/// </summary>
		/// <param name="msg">The MSG.</param>
		/// <param name="port">The port.</param>
		/// <param name="hostName">Name of the host.</param>
		/// <exception cref="ArgumentNullException">msg</exception>
		public static void SendMessage(BroadcastMessage msg, int port, string hostName = null)
		{
			if (msg == null)
				throw new ArgumentNullException(nameof(msg));

			byte[] datagram = msg.ToByteArray();
			// A new socket is opened and disposed for every message.
			using (System.Net.Sockets.UdpClient client = new System.Net.Sockets.UdpClient())
			{
				// Without a host name, the datagram goes to the limited broadcast address of the
				// local network.
				var address = System.Net.IPAddress.Broadcast;
				if(hostName != null)
				{
					// An unresolvable name throws from the DNS lookup. An address list without an
					// IPv4 address keeps the broadcast address; otherwise the first IPv4 address is
					// used, as the client sends over IPv4.
					var hostEntry = Dns.GetHostEntry(hostName);
					if(hostEntry != null && hostEntry.AddressList != null && hostEntry.AddressList.Length > 0)
					{
						address = hostEntry.AddressList.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? address;
					}
				}
				var endpoint = new System.Net.IPEndPoint(address, port);
				client.Send(datagram, datagram.Length, endpoint);
			}
		}
	}
}
