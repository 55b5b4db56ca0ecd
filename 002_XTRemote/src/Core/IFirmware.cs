using System;
using System.Collections.Generic;

namespace XTRemote.Core
{
    /// <summary>
    /// Represents the interface to an XT device firmware.
    /// </summary>
    public interface IFirmware : ICloneable
    {
        /// <summary>
        /// Gets the firmware image data as array of bytes.
        /// </summary>
        byte[] Data { get; set; }
    }

    /// <summary>
    /// Represents the interface to an XT device firmware.
    /// </summary>
    /// <typeparam name="T">The concrete type of the class that implements the <see cref="IFirmware{T, V}" /> interface.</typeparam>
    /// <typeparam name="V">The type of the class that implements the software <see cref="ISoftwareVersion{T}" /> interface.</typeparam>
    public interface IFirmware<T, V> : IFirmware, ICloneable, IEqualityComparer<T>, IEquatable<T>
        where T : IFirmware where V : ISoftwareVersion<V>
    {
        /// <summary>
        /// Gets the device firmware version of this <see cref="IFirmware" /> instance.
        /// </summary>
        V Version { get; }
    }
}
