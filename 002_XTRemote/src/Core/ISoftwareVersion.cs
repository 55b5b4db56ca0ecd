using System;

namespace XTRemote.Core
{
    /// <summary>
    /// Represents the interface to the version of a firmware.
    /// </summary>
    /// <typeparam name="T">The concrete type of the class that implements the <see cref="ISoftwareVersion{T}" /> interface.</typeparam>
    public interface ISoftwareVersion<T> : IEquatable<T> where T : ISoftwareVersion<T>
    {
    }
}
