/*
 * Declares a pool that hands out rented buffers according to the given rent options.
 */
namespace XTRemote.Server.Kcp
{
    public interface IKcpBufferPool
    {
        KcpRentedBuffer Rent(KcpBufferPoolRentOptions options);
    }
}
