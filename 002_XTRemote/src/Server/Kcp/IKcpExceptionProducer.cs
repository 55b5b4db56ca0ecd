/*
 * Lets callers register an exception handler taking the exception, the source of type T and a
 * state object, and returning bool.
 */
using System;

namespace XTRemote.Server.Kcp
{
    public interface IKcpExceptionProducer<out T>
    {
        void SetExceptionHandler(Func<Exception, T, object, bool> handler, object state);
    }
}
