using System;
using System.Collections.Generic;

namespace XTRemote.Model
{
    /// <summary>
    /// Represents the interface to an XT device.
    /// </summary>
    /// <typeparam name="T">The concrete type of the class that implements the device <see cref="IDevice{T}" /> interface.</typeparam>
    public interface IDevice<T> : IDevice, IEquatable<T>, IEqualityComparer<T>
        where T : IDevice
    {
        /// <summary>
        /// Gets or sets an arbitrary state of this <see cref="IDevice{T}" /> instance.
        /// </summary>
        object Tag { get; set; }
    }
}
