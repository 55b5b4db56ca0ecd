/*
 * Listens for UDP datagrams on one port on all IPv4 interfaces and raises each parsed
 * BroadcastMessage through CommandReceived. The constructor binds the socket and starts an
 * asynchronous receive loop. StartReceive posts a read, and DataReceived trims, parses and
 * dispatches the datagram, then posts the next read. The shared isDisposed flag stops the loop
 * once Dispose has closed the socket.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using XTRemote.Log;
using System.Threading.Tasks;

namespace XTRemote.Network.Udp
{
    public class UDPBroadcastListener : IBroadcastListener, IDisposable
    {
        private bool isDisposed = false;
        private Socket listener;

        public int Port { get; private set; }

        public event CommandReceived CommandReceived;



        #region [-ctor-]


        /// <summary>
        /// On a bind error the constructor does not throw: it logs Fatal when required is true, or
        /// Warning otherwise, and no receive is started.
        /// </summary>
        public UDPBroadcastListener(int port, bool required = true)
        {
            Port = port;
            listener = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

            IPEndPoint ep = new IPEndPoint(IPAddress.Any, Port);
            try
            {
                listener.ExclusiveAddressUse = false;       // not needed as ReuseAddress below is enough, but just to be on the safe side
                // ReuseAddress lets other sockets bind this same port, so a second listener does
                // not fail with address-in-use.
                listener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                listener.Bind(ep);
                Logger.Debug("UDPBroadcastListener awaiting traffic at port: {0}.", Port);

                StartReceive();
            }
            catch (SocketException se)
            {
                Logger.Add(required ? LogentryType.Fatal : LogentryType.Warning, "UDPBroadcastListener was NOT bound to port: {0}.{1}Errorcode: {2}{1}Message: {3}", Port, Environment.NewLine, se.ErrorCode, se.Message);
            }
        }

        /// <summary>
        /// The finalizer closes the socket if Dispose was never called.
        /// </summary>
        ~UDPBroadcastListener() { Dispose(); }

        #endregion [-ctor-]


        private void StartReceive()
        {
            if (isDisposed)
                return;

            // Each receive gets its own buffer, passed as the async state so DataReceived can get
            // it back. Only the bytes the datagram filled are parsed.
            byte[] buffer = new byte[1024];
            listener.BeginReceive(buffer, 0, buffer.Length, SocketFlags.None, DataReceived, buffer);
        }


        private void DataReceived(IAsyncResult ar)
        {
            if (isDisposed)
                return;

            var data = ar.AsyncState as byte[];
            if (data == null)
                return;

            try
            {
                // EndReceive returns the datagram length, so a 40-byte datagram leaves a 40-byte
                // array instead of 1024.
                Array.Resize(ref data, listener.EndReceive(ar));
            }
            catch (SocketException se)
            {
                // A failed receive is logged and listening goes on.
                Logger.Add(LogentryType.Warning, "UDPBroadcastListener could not receive at port: {0}. {1}", Port, se.Message);
                StartReceive();
                return;
            }

            var msg = ParseMessage(data);
            // Handlers run on their own task, so a slow handler does not hold up the next receive;
            // a null parse result is dropped.
            if (msg != null)
                Task.Factory.StartNew(() => CommandReceived?.Invoke(msg));

            // receive next message
            StartReceive();
        }

        /// <summary>
        /// Virtual, so a subclass can change how the raw bytes are turned into a message.
        /// </summary>
        protected virtual BroadcastMessage ParseMessage(byte[] raw)
        {
            return BroadcastMessage.FromByteArray(raw);
        }


        public void Dispose()
        {
            if (!isDisposed)
            {
                // The flag is set before the socket closes, so StartReceive and DataReceived
                // return early instead of using it.
                isDisposed = true;

                Logger.Debug("UDPBroadcastListener is shutting down.");
                listener?.Close(500);
                listener?.Dispose();
                listener = null;
            }
        }
    }
}
