using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Threading;
using XTRemote.Log;
using XTRemote.Network;
using XTRemote.Network.Udp;

namespace XTRemote.Core
{
    // Device discovery. Request and answer are each one UDP datagram holding a BroadcastMessage
    // (one type byte, then UTF-8 text):
    //   request  type LogMessage, text "CALRINO SEEK <reply port>", sent to each address of the
    //            DiscoveryAddress setting (default the broadcast address 255.255.255.255; several are
    //            split by spaces or commas) at the DiscoveryPort setting.
    //   answer   type Accepted, text "CALRINO <MAC> <status> <firmware name> <firmware version>",
    //            sent by each device to the request's sender address at <reply port> (the
    //            DiscoveryReplyPort setting), for example
    //            "CALRINO 00:11:22:33:44:55 Ready HPGW-MAX1 0.12.3.beta"; <status> is a DeviceStatus
    //            name. Other datagrams are ignored.

    /// <summary>
    /// Sends discovery requests and raises NewDeviceResponse on its dispatcher's thread for each
    /// answer.
    /// </summary>
    internal sealed class CalrinoSeeker : IDisposable
    {
        private const string Prefix = "CALRINO";

        private readonly Dispatcher dispatcher;
        private readonly UdpServer listener;
        private readonly UdpBroadcaster broadcaster;
        private readonly string[] addresses;

        internal event DeviceListEventHandler NewDeviceResponse;

        private CalrinoSeeker(Dispatcher dispatcher)
        {
            this.dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
            addresses = Properties.Settings.Default.DiscoveryAddress.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            broadcaster = new UdpBroadcaster(Properties.Settings.Default.DiscoveryPort);
            listener = new UdpServer(IPAddress.Any, Properties.Settings.Default.DiscoveryReplyPort);
        }

        /// <summary>
        /// Returns once the listener for answers is bound, or after one second if it can't be.
        /// </summary>
        internal static CalrinoSeeker Create(Dispatcher dispatcher)
        {
            var seeker = new CalrinoSeeker(dispatcher);
            ((INetworkListener)seeker.listener).MessageReceived += seeker.OnMessageReceived;
            seeker.listener.Start();
            for (int i = 0; i < 100 && !seeker.listener.IsRunning; i++)
                Thread.Sleep(10);
            return seeker;
        }

        internal void SendBroadcast()
        {
            var message = new BroadcastMessage(MessageType.LogMessage, Prefix + " SEEK " + listener.EndPoint.Port);
            foreach (string address in addresses)
            {
                try
                {
                    if (IPAddress.TryParse(address, out IPAddress ip) && ip.Equals(IPAddress.Broadcast))
                        broadcaster.BroadcastMessage(message);
                    else
                        broadcaster.UnicastMessage(address, message);
                }
                catch (SocketException e)
                {
                    Logger.Add(e);
                }
            }
        }

        private void OnMessageReceived(object sender, MessageReceivedEventArgs e)
        {
            if (e.Message.Length < 2 || !(e.From is IPEndPoint from))
                return;
            BroadcastMessage message = BroadcastMessage.FromByteArray(e.Message.ToArray());
            string[] parts = message.Message.Split(' ');
            if (message.Type == MessageType.Accepted && parts.Length >= 5 && parts[0] == Prefix &&
                MAC.TryParse(parts[1], out MAC mac) && Enum.TryParse(parts[2], out DeviceStatus status) &&
                DeviceFirmwareVersion.TryParse(parts[parts.Length - 1], out DeviceFirmwareVersion firmware))
            {
                var result = new DeviceResponse(mac, from.Address, string.Join(" ", parts, 3, parts.Length - 4), firmware, status);
                dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => NewDeviceResponse?.Invoke(this, new DeviceListEventArgs(result))));
            }
        }

        public void Dispose()
        {
            ((INetworkListener)listener).MessageReceived -= OnMessageReceived;
            // UdpServer.Dispose stops the listener thread first.
            listener.Dispose();
        }

        /// <summary>
        /// What one device said in its answer.
        /// </summary>
        internal sealed class DeviceResponse
        {
            internal MAC MAC { get; }
            internal IPAddress Address { get; }
            internal string FirmwareName { get; }
            internal DeviceFirmwareVersion Firmware { get; }
            internal DeviceStatus Status { get; }

            internal DeviceResponse(MAC mac, IPAddress address, string firmwareName, DeviceFirmwareVersion firmware, DeviceStatus status)
            {
                MAC = mac;
                Address = address;
                FirmwareName = firmwareName;
                Firmware = firmware;
                Status = status;
            }
        }

        internal sealed class DeviceListEventArgs : EventArgs
        {
            internal DeviceResponse Result { get; }

            internal DeviceListEventArgs(DeviceResponse result) => Result = result;
        }
    }
}
