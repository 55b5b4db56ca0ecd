/*
 * Base class for devices whose identity is their MAC. Equality, hashing and ordering all work from
 * the MAC, so two instances with the same MAC count as the same device. A change to the MAC raises
 * PropertyChanged. Handlers owned by a DispatcherObject on another thread are called through its
 * dispatcher. The firmware prefix constants are also shared here.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace XTRemote.Model
{
    public abstract class Device : IDevice<Device>
    {
        #region Constants
        /// <summary>
        /// Each longer prefix begins with the shorter ones: text starting with HPGW-MAX1 also
        /// starts with HPGW-MAX and with HPGW-. A prefix test therefore only tells the models apart
        /// if the longer prefixes are checked first.
        /// </summary>
        internal const string XT2PlusFirmwarePrefix = "HPGW-";
        internal const string XT4FirmwarePrefix = "HPGW-MAX";
        internal const string XT1V2FirmwarePrefix = "HPGW-MAX1";
        internal const string XT2V2FirmwarePrefix = "HPGW-MAX2";
        #endregion Constants

        #region Fields
        private Core.MAC mac;
        #endregion Fields

        #region Properties
        public Core.MAC MAC {
            get => mac;
            // Only derived classes can change the MAC, and the change affects equality and hash
            // code. A device changed while stored in a hashed collection can then no longer be
            // found there.
            protected set {
                if (value != mac)
                {
                    mac = value;
                    InvokePropertyChanged();
                }
            }
        }

        /// <summary>
        /// Holds an arbitrary caller object, is not part of equality and raises no change
        /// notification.
        /// </summary>
        public object Tag { get; set; }
        #endregion Properties

        #region InvokePropertyChanged
        protected virtual void InvokePropertyChanged([CallerMemberName] string name = null)
        {
            var handler = PropertyChanged;
            if (handler is {})
            {
                foreach (PropertyChangedEventHandler item in handler.GetInvocationList())
                    if (item.Target is System.Windows.Threading.DispatcherObject _dispatcher && !_dispatcher.CheckAccess())
                        _dispatcher.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.DataBind, item, this, new PropertyChangedEventArgs(name));
                    else
                        item(this, new PropertyChangedEventArgs(name));
            }
        }
        #endregion InvokePropertyChanged

        #region PropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion PropertyChanged

        #region ==
        public static bool operator ==(Device a, Device b) => a is null ? b is null : a.Equals(b);
        #endregion ==

        #region !=
        public static bool operator !=(Device a, Device b) => a is null ? !(b is null) : !a.Equals(b);
        #endregion !=

        #region IEquatable<Device>.Equals
        /// <summary>
        /// Null is never equal. The same reference short-circuits to true, and otherwise the two
        /// MACs decide.
        /// </summary>
        public bool Equals(Device other)
        {
            if (other is null)
                return false;
            if (ReferenceEquals(this, other))
                return true;
            return MAC.Equals(MAC, other.MAC);
        }
        #endregion IEquatable<Device>.Equals

        #region Object.Equals
        public override bool Equals(object obj) => obj is Device device && Equals(device);
        #endregion Object.Equals

        #region IEqualityComparer<Device>.Equals
        public bool Equals(Device x, Device y) => x is null ? y is null : x.Equals(y);
        #endregion IEqualityComparer<Device>.Equals

        #region Object.GetHashCode
        /// <summary>
        /// Hashes only the MAC, matching Equals, so devices that compare equal also hash equally.
        /// </summary>
        public override int GetHashCode() => MAC.GetHashCode();
        #endregion Object.GetHashCode

        #region IEqualityComparer<Device>.GetHashCode
        public int GetHashCode(Device obj)
        {
            if (obj is null) throw new ArgumentNullException(nameof(obj));
            return obj.GetHashCode();
        }
        #endregion IEqualityComparer<Device>.GetHashCode

        #region IEquatable<IDevice>.Equals
        /// <summary>
        /// Unlike Equals(Device), this overload throws on null instead of returning false.
        /// </summary>
        public bool Equals(IDevice other)
        {
            if (other is null) throw new ArgumentNullException(nameof(other));
            return MAC.Equals(other.MAC);
        }
        #endregion IEquatable<IDevice>.Equals

        #region Static Equals
        /// <summary>
        /// Two nulls are equal. A null on only the left is unequal, and otherwise the first MAC is
        /// compared with the second's, where a null second device contributes a null MAC.
        /// </summary>
        public static bool Equals(IDevice x, IDevice y) => x is null ? y is null : x.MAC.Equals(y?.MAC);
        #endregion Static Equals

        #region Static GetHashCode
        public static int GetHashCode(IDevice obj) => obj is null ? throw new ArgumentNullException(nameof(obj)) : obj.GetHashCode();
        #endregion Static GetHashCode

        #region <
        public static bool operator <(Device left, Device right) => left is null ? (!(right is null)) : left.CompareTo(right) < 0;
        #endregion <

        #region <=
        public static bool operator <=(Device left, Device right) => left is null || left.CompareTo(right) <= 0;
        #endregion <=

        #region >
        public static bool operator >(Device left, Device right) => !(left is null) && left.CompareTo(right) > 0;
        #endregion >

        #region >=
        public static bool operator >=(Device left, Device right) => left is null ? (right is null) : left.CompareTo(right) >= 0;
        #endregion >=

        #region IComparable<Device>.CompareTo
        /// <summary>
        /// Ordering is done by handing both MACs to StringComparer.OrdinalIgnoreCase.Compare, so
        /// sorting devices follows the MAC values.
        /// </summary>
        public virtual int CompareTo(Device other) => StringComparer.OrdinalIgnoreCase.Compare(MAC, other?.MAC);
        #endregion IComparable<Device>.CompareTo
    }
}
