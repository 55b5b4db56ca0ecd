using System;
using System.Buffers;

namespace XTRemote.Server.Kcp
{
    /// <summary>
    /// A buffer rented from a pool; Dispose gives it back once.
    /// </summary>
    public sealed class KcpRentedBuffer : IDisposable
    {
        private byte[] array;
        private readonly int size;

        private KcpRentedBuffer(byte[] array, int size)
        {
            this.array = array;
            this.size = size;
        }

        /// <summary>
        /// The first bytes of the rented array, as many as were asked for.
        /// </summary>
        public Memory<byte> Memory => new Memory<byte>(array, 0, size);

        /// <summary>
        /// Rents an array of at least <paramref name="size"/> bytes from the shared array pool.
        /// </summary>
        public static KcpRentedBuffer FromSharedArrayPool(int size) => new KcpRentedBuffer(ArrayPool<byte>.Shared.Rent(size), size);

        public void Dispose()
        {
            byte[] rented = System.Threading.Interlocked.Exchange(ref array, null);
            if (rented != null)
                ArrayPool<byte>.Shared.Return(rented);
        }
    }
}
