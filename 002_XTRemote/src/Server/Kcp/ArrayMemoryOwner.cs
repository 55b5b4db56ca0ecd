/*
 * Exposes an existing byte array as an IMemoryOwner<byte>, so the array can be passed where owned
 * memory is expected. Memory always covers the whole array.
 */
using System;
using System.Buffers;

namespace XTRemote.Server.Kcp
{
    internal sealed class ArrayMemoryOwner : IMemoryOwner<byte>
    {
        private readonly byte[] buffer;

        public Memory<byte> Memory
        {
            get
            {
                return buffer;
            }
        }

        public ArrayMemoryOwner(byte[] buffer)
            : base()
        {
            if (buffer == null)
            {
                throw new ArgumentNullException(nameof(buffer));
            }

            this.buffer = buffer;
        }

        /// <summary>
        /// Does nothing, so the array goes back to no pool and stays usable after disposal.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
