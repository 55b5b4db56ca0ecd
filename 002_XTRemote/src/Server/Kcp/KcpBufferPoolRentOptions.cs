using System;
using System.Collections.Generic;

namespace XTRemote.Server.Kcp
{
    /// <summary>
    /// Describes a buffer rental by size and direction. It also acts as its own comparer, so it can
    /// be passed wherever an IEqualityComparer is expected.
    /// </summary>
    public readonly struct KcpBufferPoolRentOptions
        : IEquatable<KcpBufferPoolRentOptions>, IEqualityComparer<KcpBufferPoolRentOptions>
    {
        private readonly int size;
        private readonly bool isOutbound;

        public int Size => this.size;

        public bool IsOutbound => this.isOutbound;

        public KcpBufferPoolRentOptions(int size, bool isOutbound)
        {
            this.size = size;
            this.isOutbound = isOutbound;
        }

        /// <inheritdoc/>
        public static bool operator ==(KcpBufferPoolRentOptions a, KcpBufferPoolRentOptions b) => a.Equals(b);

        /// <inheritdoc/>
        public static bool operator !=(KcpBufferPoolRentOptions a, KcpBufferPoolRentOptions b) => !a.Equals(b);

        /// <inheritdoc/>
        public bool Equals(KcpBufferPoolRentOptions other)
        {
            // Two options are equal only when both size and direction match. GetHashCode combines
            // the same two fields so hashing stays consistent with Equals.
            return this.size == other.size && this.isOutbound == other.IsOutbound;
        }

        /// <inheritdoc/>
        public override bool Equals(object obj) => obj is KcpBufferPoolRentOptions options && this.Equals(options);

        /// <inheritdoc/>
        public override int GetHashCode() => HashCode.Combine(this.size, this.isOutbound);

        /// <inheritdoc/>
        public bool Equals(KcpBufferPoolRentOptions x, KcpBufferPoolRentOptions y)
        {
            if (object.Equals(x, null))
            {
                return object.Equals(y, null);
            }

            // Defers to the instance Equals, so this comparer and the operators always agree.
            return x.Equals(y);
        }

        /// <inheritdoc/>
        public int GetHashCode(KcpBufferPoolRentOptions obj) => obj.GetHashCode();
    }
}
