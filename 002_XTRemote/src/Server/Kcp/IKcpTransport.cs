/*
 * Declares asynchronous, cancellable sending of one packet held in a writable byte memory block.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace XTRemote.Server.Kcp
{
    public interface IKcpTransport
    {
        ValueTask SendPacketAsync(Memory<byte> packet, CancellationToken cancellationToken);
    }
}
