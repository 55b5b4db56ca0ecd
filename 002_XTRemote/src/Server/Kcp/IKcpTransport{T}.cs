/*
 * Adds a typed connection, a Start call and exception-handler registration to the packet
 * transport.
 */
using System;

namespace XTRemote.Server.Kcp
{
    public interface IKcpTransport<out T> : IKcpTransport, IKcpExceptionProducer<IKcpTransport<T>>, IDisposable
    {
        T Connection { get; }

        void Start();
    }
}
