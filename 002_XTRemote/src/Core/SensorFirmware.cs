/*
 * Holds one sensor firmware image as a version plus raw bytes, with change notification for data
 * binding and value equality. Both constructors assign through the property setters, so a null
 * version becomes an empty-string version and null bytes become an empty array. Setters raise
 * PropertyChanged only when the stored reference changes. InvokePropertyChanged delivers each
 * subscriber's call on that subscriber's dispatcher thread when needed. Equality compares version
 * text and byte content, and hashing uses version text and length.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace XTRemote.Core
{
    [Serializable]
    public sealed class SensorFirmware : INotifyPropertyChanged, IFirmware<SensorFirmware, SensorFirmwareVersion>,
        ICloneable, IEqualityComparer<SensorFirmware>, IEquatable<SensorFirmware>
    {
        /// <summary>
        ///     What version of the firmware is this?
        /// </summary>
        SensorFirmwareVersion version;

        /// <summary>
        ///     What version of the firmware is this?
        /// </summary>
        public SensorFirmwareVersion Version
        {
            get => version;
            set
            {
                if (version == value)
                    return;

                version = value;
                InvokePropertyChanged(nameof(Version));
            }
        }

        byte[] data;

        /// <summary>
        ///     The firmware data to write to the XT-Device.
        /// </summary>
        public byte[] Data
        {
            get => data;
            set
            {
                // Null is turned into an empty array here, so Data is never null and Equals,
                // GetHashCode and Clone can use it without null checks.
                value ??= Array.Empty<byte>();

                // This compares references, so a different array holding the same bytes still
                // counts as a change and raises both notifications.
                if (data == value)
                    return;

                data = value;
                InvokePropertyChanged(nameof(Data));
                // IsEmpty is computed from Data, so bound views need this notification too.
                InvokePropertyChanged(nameof(IsEmpty));
            }
        }

        /// <summary>
        ///     Is this firmware empty or not?
        /// </summary>
        public bool IsEmpty => (Data ?? Array.Empty<byte>()).Length == 0;

        /// <summary>
        ///     Load the XT-Sensor Firmware.
        /// </summary>
        /// <param name="version">What's this firmware's version?</param>
        /// <param name="filename">Where is the firmware located?</param>
        public SensorFirmware(string version, string filename)
        {
            Version = (SensorFirmwareVersion)(version ?? string.Empty);
            // A null filename gives empty firmware, while File.ReadAllBytes throws if the file
            // cannot be read.
            Data = filename == null ? Array.Empty<byte>() : System.IO.File.ReadAllBytes(filename);
        }

        /// <summary>
        ///     Initialze the XT-Sensor Firmware.
        /// </summary>
        /// <param name="version">What's this firmware's version?</param>
        /// <param name="bytes">Where is the bytes?</param>
        public SensorFirmware(string version, byte[] bytes)
        {
            Version = (SensorFirmwareVersion)(version ?? string.Empty);
            Data = bytes ?? Array.Empty<byte>();
        }

        void InvokePropertyChanged(string name)
        {
            // Copying the event to a local makes the null check and the loop use the same
            // subscriber list.
            PropertyChangedEventHandler eventDelegate = PropertyChanged;

            if (eventDelegate == null)
                return;

            foreach (PropertyChangedEventHandler handler in eventDelegate.GetInvocationList())
            {
                // A subscriber owned by a WPF object on another thread is called synchronously
                // through that object's dispatcher at data-binding priority, and any other
                // subscriber runs on the calling thread.
                if (handler.Target is System.Windows.Threading.DispatcherObject dispatcherObject &&
                    !dispatcherObject.CheckAccess())
                    dispatcherObject.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.DataBind, handler,
                        this, new PropertyChangedEventArgs(name));
                else
                    handler(this, new PropertyChangedEventArgs(name));
            }
        }

        public override string ToString() => Version != null ? Version.ToString() : base.ToString();

        public event PropertyChangedEventHandler PropertyChanged;

        public static bool operator ==(SensorFirmware a, SensorFirmware b)
        {
            if (a is null)
                return b is null;

            return a.Equals(b);
        }

        public static bool operator !=(SensorFirmware a, SensorFirmware b)
        {
            if (a is null)
                return !(b is null);

            return !a.Equals(b);
        }

        public bool Equals(SensorFirmware other)
        {
            if (other is null)
                return false;

            if (ReferenceEquals(this, other))
                return true;

            return string.Equals((string)Version, (string)other.Version) && Data.SequenceEqual(other.Data);
        }

        public override bool Equals(object obj) => obj is SensorFirmware other && Equals(other);

        public bool Equals(SensorFirmware x, SensorFirmware y)
        {
            if (object.Equals(x, null))
                return object.Equals(y, null);

            return x.Equals(y);
        }

        /// <summary>
        /// Equal firmware always has equal version and length, so the hashes agree; firmware "1.0"
        /// with bytes {1,2} and {3,4} shares a hash but is not equal.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine((string)Version, Data.Length);

        public int GetHashCode(SensorFirmware obj)
        {
            if (obj is null)
                throw new ArgumentNullException(nameof(obj));

            return obj.GetHashCode();
        }

        /// <summary>
        /// ToArray gives the clone its own byte array, so changing one copy's bytes leaves the
        /// other unchanged.
        /// </summary>
        public object Clone() => new SensorFirmware((string)Version, Data.ToArray());

        /// <summary>
        ///     Represents an empty XT-Device firmware.
        /// </summary>
        public static SensorFirmware Empty => new SensorFirmware(string.Empty, Array.Empty<byte>());
    }
}
