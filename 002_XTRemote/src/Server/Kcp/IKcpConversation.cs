/*
 * Declares a disposable conversation that takes incoming packets asynchronously with cancellation
 * and can be told its transport closed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace XTRemote.Server.Kcp
{
    public interface IKcpConversation : IDisposable
    {
        ValueTask InputPakcetAsync(ReadOnlyMemory<byte> packet, CancellationToken
            cancellationToken);

        void SetTransportClosed();
    }
}
