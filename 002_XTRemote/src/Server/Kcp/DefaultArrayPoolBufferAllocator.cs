/*
 * KCP buffer pool that passes each request's size to KcpRentedBuffer.FromSharedArrayPool. A single
 * shared instance is exposed through Default.
 */
namespace XTRemote.Server.Kcp
{
    internal sealed class DefaultArrayPoolBufferAllocator : IKcpBufferPool
    {
        public static DefaultArrayPoolBufferAllocator Default { get; } = new DefaultArrayPoolBufferAllocator();

        public KcpRentedBuffer Rent(KcpBufferPoolRentOptions options)
        {
            return KcpRentedBuffer.FromSharedArrayPool(options.Size);
        }
    }
}
