/*
 * Holds a firmware image as a version plus its bytes, and raises change notifications that data
 * bindings can follow. Every constructor assigns through the Version and Data setters. The Data
 * setter turns null into an empty array, so IsEmpty reflects a zero-length image. Equality
 * compares the version and then the bytes element by element, while the hash uses only the version
 * and the byte count.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.IO;
using System.Windows.Threading;
using XTRemote.Core;

namespace XTRemote.Model
{
    /// <summary>
    /// Device Firmware
    /// </summary>
    [Serializable]
    public sealed class DeviceFirmware : INotifyPropertyChanged, IFirmware<DeviceFirmware, DeviceFirmwareVersion>, ICloneable, IEqualityComparer<DeviceFirmware>, IEquatable<DeviceFirmware>
    {
        /// <summary>
        /// Empty Version String
        /// </summary>
        private const string EMPTYVERSIONSTRING = "0.0.0.0";

        /// <summary>
        /// Version
        /// </summary>
        private DeviceFirmwareVersion version;

        /// <summary>
        /// Gets or Sets the Version
        /// </summary>
        public DeviceFirmwareVersion Version
        {
            get { return version; }
            set
            {
                if (version != value)
                {
                    version = value;

                    InvokePropertyChanged(nameof(Version));
                }
            }
        }

        /// <summary>
        /// Data
        /// </summary>
        private byte[] data;

        /// <summary>
        /// Gets or Sets the Data
        /// </summary>
        public byte[] Data
        {
            get { return data; }
            set
            {
                // Null is coerced before the check, and the check compares array references, so
                // assigning a different array with identical bytes still raises both
                // notifications.
                value = value ?? Array.Empty<byte>();
                if (data != value)
                {
                    data = value;

                    InvokePropertyChanged(nameof(Data));
                    // IsEmpty is derived from Data, so its notification is raised alongside Data's
                    // so bound views refresh it too.
                    InvokePropertyChanged(nameof(IsEmpty));
                }
            }
        }

        /// <summary>
        /// Indicates whether the Data is Empty
        /// </summary>
        public bool IsEmpty => (Data ?? Array.Empty<byte>()).Length == 0;

        /// <summary>
        /// Instantiates a new DeviceFirmware instance
        /// </summary>
        public DeviceFirmware(string version, string filename)
        {
            Version = DeviceFirmwareVersion.Parse(version ?? EMPTYVERSIONSTRING);
            if (filename != null)
                Data = File.ReadAllBytes(filename);
            else
                Data = Array.Empty<byte>();
        }

        /// <summary>
        /// Instantiates a new DeviceFirmware instance
        /// </summary>
        public DeviceFirmware(DeviceFirmwareVersion version, string filename)
        {
            // A null version takes the version of a freshly built Empty instance, which parses
            // 0.0.0.0.
            Version = version ?? Empty.Version;
            Data = File.ReadAllBytes(filename);
        }

        /// <summary>
        /// Instantiates a new DeviceFirmware instance
        /// </summary>
        public DeviceFirmware(DeviceFirmwareVersion version, byte[] bytes)
        {
            Version = version ?? Empty.Version;
            Data = bytes ?? Array.Empty<byte>();
        }

        /// <summary>
        /// Instantiates a new DeviceFirmware instance
        /// </summary>
        public DeviceFirmware(string version, byte[] bytes)
        {
            Version = DeviceFirmwareVersion.Parse(version ?? EMPTYVERSIONSTRING);
            Data = bytes ?? Array.Empty<byte>();
        }

        /// <summary>
        /// Property Changed Event
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Invoke and Raise Property Changed Event
        /// </summary>
        private void InvokePropertyChanged(string name)
        {
            // Copying the delegate to a local keeps the null check and the iteration on one
            // snapshot of the subscriber list.
            var handlers = PropertyChanged;
            if (handlers != null)
            {
                foreach (PropertyChangedEventHandler eh in handlers.GetInvocationList())
                {
                    // A handler whose target is a dispatcher object owned by another thread runs
                    // synchronously on that object's dispatcher at DataBind priority. Any other
                    // handler runs on the calling thread.
                    if ((eh.Target is DispatcherObject obj) && (!obj.CheckAccess()))
                        obj.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.DataBind, eh, this, new PropertyChangedEventArgs(name));
                    else
                        eh(this, new PropertyChangedEventArgs(name));
                }
            }
        }

        /// <summary>
        /// To String
        /// </summary>
        public override string ToString() => (Version != null) ? Version.ToString() : base.ToString();

        public static bool operator ==(DeviceFirmware a, DeviceFirmware b)
        {
            // Two nulls are equal and null never equals an instance; otherwise the instance Equals
            // decides.
            if (ReferenceEquals(a, null))
                return ReferenceEquals(b, null);
            else
                return a.Equals(b);
        }

        public static bool operator !=(DeviceFirmware a, DeviceFirmware b)
        {
            if (ReferenceEquals(a, null))
                return !ReferenceEquals(b, null);
            else
                return !a.Equals(b);
        }

        public bool Equals(DeviceFirmware other)
        {
            if (ReferenceEquals(other, null))
                return false;
            if (ReferenceEquals(this, other))
                return true;

            if (!Version.Equals(other.Version))
                return false;

            // Bytes are compared element by element, so separate arrays with identical contents
            // count as equal.
            return Data.SequenceEqual(other.Data);
        }

        public override bool Equals(object obj) => obj is DeviceFirmware other && Equals(other);

        /// <summary>
        /// Lets an instance serve as an IEqualityComparer, where a null x matches only a null y.
        /// </summary>
        public bool Equals(DeviceFirmware x, DeviceFirmware y)
        {
            if (object.Equals(x, null))
                return object.Equals(y, null);
            else
                return x.Equals(y);
        }

        /// <summary>
        /// Only the length of Data enters the hash, which stays consistent with the byte-wise
        /// Equals because equal instances have equal lengths. For example, two 1024-byte images of
        /// one version hash alike even when their bytes differ.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(Version, Data.Length);

        public int GetHashCode(DeviceFirmware obj)
        {
            if (obj == null)
                throw new ArgumentNullException(nameof(obj));

            return obj.GetHashCode();
        }

        /// <summary>
        /// ToArray copies the bytes, so changing the clone's array leaves this instance unaffected.
        /// </summary>
        public object Clone() => new DeviceFirmware((DeviceFirmwareVersion)Version.Clone(), Data.ToArray());

        public static DeviceFirmware Empty => new DeviceFirmware(EMPTYVERSIONSTRING, Array.Empty<byte>());
    }
}
