using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using XTRemote.Core;

namespace XTRemote.Model
{
    /// <summary>
    /// A device found on the local network. Age is 1 when it has just answered and falls while it
    /// does not.
    /// </summary>
    public sealed class DeviceModel : Device, IDisposable
    {
        private float age = 1f;
        private DeviceFirmwareVersion deviceFirmware;
        private DeviceType deviceType;
        private DeviceStatus status;
        private DispatcherTimer timer;
        private int updating;

        internal DeviceModel(CalrinoSeeker.DeviceResponse result)
        {
            if (result == null) throw new ArgumentNullException(nameof(result));
            MAC = result.MAC;
            Address = result.Address;
            deviceFirmware = result.Firmware;
            deviceType = GetDeviceType(result.FirmwareName);
            status = result.Status;
        }

        public IPAddress Address { get; }

        public float Age { get => age; set { if (age != value) { age = value; InvokePropertyChanged(); } } }

        public DeviceFirmwareVersion DeviceFirmware { get => deviceFirmware; private set { if (deviceFirmware != value) { deviceFirmware = value; InvokePropertyChanged(); } } }

        public DeviceType DeviceType { get => deviceType; private set { if (deviceType != value) { deviceType = value; InvokePropertyChanged(); } } }

        public DeviceStatus Status { get => status; private set { if (status != value) { status = value; InvokePropertyChanged(); } } }

        /// <summary>
        /// Asks the device for its firmware: Busy while asking, then Ready with what it reports, or
        /// Error when it does not answer. Unless forced, nothing is asked while a request is still
        /// under way.
        /// </summary>
        public async Task Update(bool force)
        {
            if (Interlocked.Exchange(ref updating, 1) == 1 && !force)
                return;
            Status = DeviceStatus.Busy;
            string response;
            try
            {
                // The token request inside blocks, so it runs off the caller's thread.
                response = await Task.Run(() => Flasher.ExecuteDeviceRequestAsync(new Uri("http://" + Address + "/action/firmwareGet"), null, Constants.NetworkCredential)).ConfigureAwait(true);
            }
            finally
            {
                Interlocked.Exchange(ref updating, 0);
            }
            string firmware = response?.Intermediate("xver\" : \"", "\"", true);
            if (firmware != null && DeviceFirmwareVersion.TryParse(firmware.AfterFirst(" "), out DeviceFirmwareVersion version))
            {
                DeviceType = GetDeviceType(firmware.BeforeFirst(" "));
                DeviceFirmware = version;
                Status = DeviceStatus.Ready;
            }
            else
                Status = DeviceStatus.Error;
        }

        /// <summary>
        /// Calls Update at the given interval on the dispatcher's thread, replacing an earlier
        /// lifecycle.
        /// </summary>
        public void StartLifecycle(Dispatcher dispatcher, int milliseconds)
        {
            timer?.Stop();
            timer = new DispatcherTimer(TimeSpan.FromMilliseconds(milliseconds), DispatcherPriority.Background, (s, e) => _ = Update(false), dispatcher);
        }

        public void Dispose()
        {
            timer?.Stop();
            timer = null;
        }

        /// <summary>
        /// The firmware name's prefix, longest first, as the prefixes nest.
        /// </summary>
        private static DeviceType GetDeviceType(string name)
        {
            if (name == null) return DeviceType.Unknown;
            if (name.StartsWith(XT1V2FirmwarePrefix, StringComparison.Ordinal)) return DeviceType.XT1V2;
            if (name.StartsWith(XT2V2FirmwarePrefix, StringComparison.Ordinal)) return DeviceType.XT2V2;
            if (name.StartsWith(XT4FirmwarePrefix, StringComparison.Ordinal)) return DeviceType.XT4;
            if (name.StartsWith(XT2PlusFirmwarePrefix, StringComparison.Ordinal)) return DeviceType.XT2Plus;
            return DeviceType.Unknown;
        }
    }
}
