using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace XTRemote.Network.Udp
{
	/// <summary>
	/// Listener that works with the UDP protocol.
	/// </summary>
	[System.Diagnostics.DebuggerDisplay("{ToString()}")]
	public class UdpServer : INetworkListener, IDisposable, IAsyncDisposable
	{
		/// <summary>
		/// The empty
		/// </summary>
		private static readonly UdpServer Empty = new UdpServer();

		/// <summary>
		/// The thread start
		/// </summary>
		private readonly ParameterizedThreadStart threadStart;

		/// <summary>
		/// The token source
		/// </summary>
		private readonly CancellationTokenSource tokenSource;
		/// <summary>
		/// The endpoint
		/// </summary>
		private readonly IPEndPoint endpoint;
		/// <summary>
		/// The stop event
		/// </summary>
		private readonly ManualResetEventSlim stopEvent;

		/// <summary>
		/// The listener thread
		/// </summary>
		private Thread listenerThread;
		/// <summary>
		/// The socket
		/// </summary>
		private Socket socket;

		/// <summary>
		/// The running
		/// </summary>
		private int running;

		/// <summary>
		/// The can listen
		/// </summary>
		protected bool canListen;

		/// <summary>
		/// 1 once Dispose has run.
		/// </summary>
		private int isDisposed;

		/// <summary>
		/// Gets a value indicating whether this instance is listening.
		/// </summary>
		/// <value>
		///   <c>true</c> if this instance is listening; otherwise, <c>false</c>.
		/// </value>
		public bool IsRunning
		{
			// The listener thread sets this to 1 only once its first receive is pending, so it can
			// still read false shortly after Start returns.
			get => Thread.VolatileRead(ref running) != 0;
		}

		/// <summary>
		/// Gets the endpoint.
		/// </summary>
		/// <value>
		/// The endpoint.
		/// </value>
		public IPEndPoint EndPoint
		{
			get => endpoint;
		}

		/// <summary>
		/// Message received one-time handler.
		/// </summary>
		protected volatile MessageReceivedEventHandler OneTimeMessageReceived;
		/// <summary>
		/// The message received
		/// </summary>
		private event MessageReceivedEventHandler MessageReceived;

		/// <summary>
		/// Initializes a new instance of the <see cref="UdpServer"/> class.
		/// </summary>
		protected UdpServer()
		{
			// This constructor is used only for the Empty sentinel. With no endpoint and no thread
			// start, Start never creates a thread for it.
			endpoint = null;
			tokenSource = new CancellationTokenSource();
			stopEvent = new ManualResetEventSlim();
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="UdpServer"/> class.
		/// </summary>
		/// <param name="address">The address.</param>
		/// <param name="port">The port.</param>
		public UdpServer(IPAddress address, int port) :
			this(new IPEndPoint(address, port))
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="UdpServer"/> class.
		/// </summary>
		/// <param name="endpoint">The endpoint.</param>
		/// <exception cref="ArgumentNullException">endpoint</exception>
		public UdpServer(IPEndPoint endpoint)
		{
			if(endpoint == null)
				throw new ArgumentNullException(nameof(endpoint));

			this.endpoint = endpoint;
			// Only instances built with an endpoint get a thread start and can listen.
			threadStart = Listen;
			tokenSource = new CancellationTokenSource();
			stopEvent = new ManualResetEventSlim();
			canListen = true;
		}

		/// <summary>
		/// Receives the messages from the specified endpoint.
		/// </summary>
		/// <param name="endpoint">The endpoint.</param>
		/// <param name="timeout">The timeout.</param>
		/// <returns></returns>
		/// <exception cref="ArgumentNullException">endpoint</exception>
		public byte[] ReceiveFrom(IPEndPoint endpoint, TimeSpan timeout = default)
		{
			if (endpoint == null)
				throw new ArgumentNullException(nameof(endpoint));

			byte[] buffer;
			SocketAsyncEventArgs e;
			if (socket != null)
			{
				// 0xFFFF (65535) bytes covers the 16-bit UDP length field, so no datagram is cut
				// short.
				buffer = new byte[0xFFFF];
				using (var awaiter = new WaitSimulation())
				using (e = CreateReceiveFromSocketAsyncEventArgs(endpoint, awaiter, ref buffer))
				{
					// A false return means the receive finished at once and Completed will not be
					// raised, so the handler is run here.
					if (!socket.ReceiveFromAsync(e))
					{
						HandleReceiveFromSocketArgsCompleted(socket, e);
					}
					bool received;
					if(timeout == default)
					{
						received = awaiter.WaitOne();
					}
					else
					{
						received = awaiter.WaitOne((int)timeout.TotalMilliseconds);
					}
					if (!received)
					{
						// The receive is still pending. On the socket a send made, closing it ends
						// that receive, so it cannot take a later datagram; the next send binds a
						// new one.
						if (!canListen)
						{
							socket.Dispose();
							socket = null;
						}
						return null;
					}
					return buffer.Take(e.BytesTransferred).ToArray();
				}
			}
			// Null is returned while no socket exists, before the first send and while no listener
			// is bound, and when the wait elapsed.
			return null;
		}

		/// <summary>
		/// Sends the specified message to the specified endpoint.
		/// </summary>
		/// <param name="message">The message.</param>
		/// <param name="host">The host.</param>
		/// <param name="port">The port.</param>
		public void Send(string message, string host, int port)
		{
			if (IPAddress.TryParse(host, out IPAddress address) && message != null)
			{
				Send(Encoding.UTF8.GetBytes(message), address, port);
			}
		}

		/// <summary>
		/// Sends the specified message to the specified endpoint.
		/// </summary>
		/// <param name="message">The message.</param>
		/// <param name="address">The address.</param>
		/// <param name="port">The port.</param>
		public void Send(string message, IPAddress address, int port)
		{
			if (message != null)
			{
				Send(Encoding.UTF8.GetBytes(message), address, port);
			}
		}

		/// <summary>
		/// Sends the specified data to the specified endpoint.
		/// </summary>
		/// <param name="bytes">The bytes.</param>
		/// <param name="host">The host.</param>
		/// <param name="port">The port.</param>
		public void Send(byte[] bytes, string host, int port)
		{
			if (IPAddress.TryParse(host, out IPAddress address) && bytes != null)
			{
				Send(bytes, address, port);
			}
		}

		/// <summary>
		/// Sends the specified data to the specified endpoint.
		/// </summary>
		/// <param name="bytes">The bytes.</param>
		/// <param name="address">The address.</param>
		/// <param name="port">The port.</param>
		public void Send(byte[] bytes, IPAddress address, int port)
		{
			// Every host- and address-based overload ends here; the endpoint overload creates the
			// socket when none exists.
			if (bytes != null && address != null)
			{
				Send(bytes, new IPEndPoint(address, port));
			}
		}

		/// <summary>
		/// Sends the specified data to the specified endpoint.
		/// </summary>
		/// <param name="bytes">The bytes.</param>
		/// <param name="endpoint">The endpoint.</param>
		public void Send(byte[] bytes, IPEndPoint endpoint)
		{
			// The first send binds this instance's own endpoint. canListen is cleared so Start
			// knows to release this socket before listening.
			if (socket == null && this.endpoint != null)
			{
				socket = CreateSocket(this.endpoint);
				canListen = false;
			}
			if (socket != null && bytes != null && endpoint != null)
			{
				var e = new SocketAsyncEventArgs();
				e.SetBuffer(bytes, 0, bytes.Length);
				e.RemoteEndPoint = endpoint;
				e.UserToken = this;
				// Attached before sending, so an asynchronous completion releases the args.
				e.Completed += HandleSocketArgsCompleted;
				if (!socket.SendToAsync(e))
				{
					// The send completed synchronously, so no Completed event follows and the args
					// are released now.
					e.Dispose();
				}
			}
		}

		/// <summary>
		/// This is an explicit implementation, so subscribers reach the event only through
		/// INetworkListener.
		/// </summary>
		event MessageReceivedEventHandler INetworkListener.MessageReceived
		{
			add => MessageReceived += value;

			remove => MessageReceived -= value;
		}

		/// <summary>
		/// Starts listening.
		/// </summary>
		public virtual bool Start()
		{
			if (Thread.VolatileRead(ref running) == 1)
			{
				throw new InvalidOperationException("This instance is already listening.");
			}
			// A socket made by Send is released here so the listener thread can bind the same
			// endpoint.
			if (!canListen && endpoint != null && socket != null)
			{
				try
				{
					if (socket.Connected)
					{
						socket.Disconnect(true);
					}
					socket.Dispose();
					socket = null;
					canListen = true;
				}
				catch
				{
					throw new InvalidOperationException("This instance cannot listen.");
				}
			}
			// The thread is created once per instance. listenerThread is never cleared, so later
			// calls return false.
			if (listenerThread == null && threadStart != null)
			{
				listenerThread = new Thread(threadStart);
				listenerThread.Start(this);
				// The thread either binds the endpoint and marks this instance running, or ends, so
				// Start tells whether listening began and a send after it uses the listener's socket.
				SpinWait.SpinUntil(() => IsRunning || !listenerThread.IsAlive);
				return IsRunning;
			}
			return false;
		}

		/// <summary>
		/// Stops listening.
		/// </summary>
		public void Stop()
		{
			if (listenerThread != null)
			{
				// Cancel runs the registered stopEvent.Set, which releases the listener's wait.
				// Join then blocks until the thread has released the socket.
				tokenSource.Cancel();
				listenerThread.Join();
			}
		}

		/// <summary>
		/// Returns a <see cref="string"/> that represents this instance.
		/// </summary>
		/// <returns>
		/// A <see cref="string"/> that represents this instance.
		/// </returns>
		public override string ToString()
		{
			return endpoint?.ToString() ?? "<Empty>";
		}

		/// <summary>
		/// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
		/// </summary>
		public virtual void Dispose()
		{
			// Only the first call releases anything. Stop ends the listener thread, which releases
			// its socket and clears IsRunning.
			if (Interlocked.Exchange(ref isDisposed, 1) == 0)
			{
				Stop();
				tokenSource?.Dispose();
				if (socket != null)
				{
					socket.Dispose();
					socket = null;
				}
			}
		}

		/// <summary>
		/// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
		/// </summary>
		/// <returns>A task that represents the asynchronous dispose operation.</returns>
		public ValueTask DisposeAsync()
		{
			// The synchronous Dispose runs on the thread pool so the caller is not blocked.
			return new ValueTask(Task.Run(Dispose));
		}

		/// <summary>
		/// Listens the specified object.
		/// </summary>
		/// <param name="obj">The object.</param>
		private static void Listen(object obj)
		{
			// Arguments that are not a UdpServer map to Empty and are then rejected by the check
			// below.
			var server = obj as UdpServer ?? Empty;

			if(server != null && server != Empty && server.endpoint != null)
			{
				// This is registered before the socket is created, so a cancellation at any later
				// point still ends the wait.
				server.tokenSource.Token.Register(server.stopEvent.Set);
				try
				{
					using (var socket = CreateSocket(server.endpoint))
					{
						server.socket = socket;
						var e = CreateSocketAsyncEventArgs(server);

						// ReceiveFromAsync returns true when the receive is left pending. A false
						// return finished at once without raising Completed, so the datagram is
						// handled here, which also issues the next receive.
						var pending = socket.ReceiveFromAsync(e);
						if (!pending)
						{
							HandleSocketArgsCompleted(socket, e);
						}
						// The instance is marked running once a receive has been issued.
						Thread.VolatileWrite(ref server.running, 1);
						server.stopEvent.Wait();
						// The field is cleared before leaving the using block disposes the socket.
						server.socket = null;
					}
				}
				catch(Exception)
				{
					// ignored
				}
				// This is reached both on stop and when creating or binding the socket throws, so
				// IsRunning returns to false either way.
				server.socket = null;
				Thread.VolatileWrite(ref server.running, 0);
			}
		}

		/// <summary>
		/// Creates the socket asynchronous event arguments.
		/// </summary>
		/// <param name="server">The server.</param>
		/// <param name="value">The value.</param>
		/// <param name="sender">The sender.</param>
		/// <returns></returns>
		private static SocketAsyncEventArgs CreateSocketAsyncEventArgs(UdpServer server = null, SocketAsyncEventArgs value = null, IPEndPoint sender = null)
		{
			var e = new SocketAsyncEventArgs();
			if(value != null)
			{
				// The previous buffer is reused, because its data was already copied out before
				// the next receive starts.
				var buffer = value.Buffer;
				if(buffer == null || buffer.Length == 0)
				{
					buffer = new byte[0xFFFF];
				}
				e.SetBuffer(buffer, 0, buffer.Length);
				e.UserToken = value.UserToken;
			}
			else
			{
				var buffer = new byte[0xFFFF];
				e.SetBuffer(buffer, 0, buffer.Length);
				e.UserToken = server;
			}

			// ReceiveFrom needs a RemoteEndPoint of the socket's family. The Any:0 value is
			// replaced by the sender's address on completion.
			e.RemoteEndPoint = sender ?? new IPEndPoint(IPAddress.Any, 0);
			e.Completed += HandleSocketArgsCompleted;
			return e;
		}

		/// <summary>
		/// Handles the socket arguments completed.
		/// </summary>
		/// <param name="sender">The <see cref="Socket"/> instance containing the event data.</param>
		/// <param name="e">The <see cref="SocketAsyncEventArgs"/> instance containing the event data.</param>
		private static void HandleSocketArgsCompleted(object sender, SocketAsyncEventArgs e)
		{
			// A successful receive re-arms, and so does a connection reset, which a datagram sent
			// earlier to a closed port leaves on the socket. Any other socket error ends the
			// receive chain for this socket. Each args object serves one operation and is released
			// at the end.
			var repeat = e.SocketError == SocketError.ConnectionReset && e.LastOperation == SocketAsyncOperation.ReceiveFrom;
			if (e.SocketError == SocketError.Success)
			{
				switch (e.LastOperation)
				{
					case SocketAsyncOperation.None:
						break;
					case SocketAsyncOperation.Accept:
						break;
					case SocketAsyncOperation.Connect:
						break;
					case SocketAsyncOperation.Disconnect:
						break;
					case SocketAsyncOperation.Receive:
					case SocketAsyncOperation.ReceiveFrom:
						repeat = true;
						var bytesTransferred = e.BytesTransferred;
						// Zero-byte datagrams raise no event, but the receive is still reissued.
						if (bytesTransferred > 0 && e.Buffer.Length >= bytesTransferred)
						{
							var message = e.Buffer.Take(bytesTransferred).ToArray();
							if (e.UserToken is UdpServer server && e.RemoteEndPoint is IPEndPoint endpoint)
							{
								// While a one-time handler is set, it takes the message and
								// MessageReceived subscribers do not see it.
								if (server.OneTimeMessageReceived != null)
								{
									InvokeOneTimeMessageReceived(server, message, endpoint);
								}
								else
								{
									InvokeMessageReceived(server, message, endpoint);
								}
							}
						}
						break;
					case SocketAsyncOperation.Send:
						break;
					case SocketAsyncOperation.SendTo:
						break;
					default:
						break;
				}
			}
			if (repeat)
			{
				if (sender is Socket socket)
				{
					try
					{
						var newArgs = CreateSocketAsyncEventArgs(value: e);
						// A synchronous completion raises no Completed event, so the handler is
						// queued to process it and reissue the receive, on a stack of its own.
						if (!socket.ReceiveFromAsync(newArgs))
						{
							ThreadPool.QueueUserWorkItem(_ => HandleSocketArgsCompleted(socket, newArgs));
						}
					}
					catch (ObjectDisposedException)
					{

					}
				}
			}
			e.Dispose();
		}

		/// <summary>
		/// Creates the receive from socket asynchronous event arguments.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="awaiter">The awaiter.</param>
		/// <param name="buffer">The buffer.</param>
		/// <returns></returns>
		/// <exception cref="ArgumentNullException">
		/// sender
		/// or
		/// awaiter
		/// or
		/// buffer
		/// </exception>
		private static SocketAsyncEventArgs CreateReceiveFromSocketAsyncEventArgs(IPEndPoint sender, WaitSimulation awaiter, ref byte[] buffer)
		{
			if (sender == null)
				throw new ArgumentNullException(nameof(sender));
			if (awaiter == null)
				throw new ArgumentNullException(nameof(awaiter));
			if (buffer == null)
				throw new ArgumentNullException(nameof(buffer));

			var e = new SocketAsyncEventArgs();
			e.SetBuffer(buffer, 0, buffer.Length);
			e.UserToken = awaiter;
			e.RemoteEndPoint = sender;
			e.Completed += HandleReceiveFromSocketArgsCompleted;
			return e;
		}

		/// <summary>
		/// Handles the receive from socket arguments completed.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="SocketAsyncEventArgs"/> instance containing the event data.</param>
		private static void HandleReceiveFromSocketArgsCompleted(object sender, SocketAsyncEventArgs e)
		{
			if (e.UserToken is WaitSimulation awaiter)
			{

				var errorCode = e.SocketError;
				if (errorCode == SocketError.Success)
				{
					var operation = e.LastOperation;
					switch (operation)
					{
						case SocketAsyncOperation.ReceiveFrom:
						case SocketAsyncOperation.Receive:
							awaiter?.Signal();
							break;
					}
				}
				// The awaiter is signalled on every completion, success or error, so the waiting
				// caller is released either way.
				awaiter?.Signal();
			}
		}

		/// <summary>
		/// Creates the socket.
		/// </summary>
		/// <param name="endpoint">The endpoint.</param>
		/// <returns></returns>
		private static Socket CreateSocket(IPEndPoint endpoint)
		{
			// The socket is IPv4 only, so binding or sending to an IPv6 endpoint fails on it.
			var socket = new Socket(
				AddressFamily.InterNetwork,
				SocketType.Dgram,
				ProtocolType.Udp)
			{
				ExclusiveAddressUse = false
			};
			// Address reuse lets the send socket and the listener, or several instances, bind the
			// same port.
			socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			socket.Bind(endpoint);
			return socket;
		}

		/// <summary>
		/// Invokes the message received.
		/// </summary>
		/// <param name="message">The message.</param>
		/// <param name="from">From.</param>
		/// <param name="to">To.</param>
		protected virtual void InvokeMessageReceived(byte[] message, IPEndPoint from, IPEndPoint to = null)
		{
			// Nothing is raised for a null message or sender, or on an instance without an
			// endpoint.
			if (message != null && from != null && endpoint != null)
			{
				// The destination defaults to this instance's own endpoint.
				MessageReceived?.Invoke(this, new UdpMessageReceivedEventArgs(message, from, to ?? endpoint));
			}
		}

		/// <summary>
		/// Invokes the message received.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="message">The message.</param>
		/// <param name="from">From.</param>
		protected static void InvokeMessageReceived(UdpServer sender, byte[] message, IPEndPoint from)
		{
			sender?.InvokeMessageReceived(message, from);
		}

		/// <summary>
		/// Invokes the one time message received.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="message">The message.</param>
		/// <param name="from">From.</param>
		protected static void InvokeOneTimeMessageReceived(UdpServer sender, byte[] message, IPEndPoint from)
		{
			// Empty messages never reach the one-time handler.
			if (sender != null && message != null && from != null && message.Length > 0 && sender.endpoint != null)
			{
				sender.OneTimeMessageReceived?.Invoke(sender, new UdpMessageReceivedEventArgs(message, from, sender.endpoint));
			}
		}
	}
}
