/*
 * Extends the multiplex connection so each conversation or raw channel id can carry a state value
 * of type T, supplied on create or register and handed back through an out parameter on
 * unregister.
 */
using System;

namespace XTRemote.Server.Kcp
{
    public interface IKcpMultiplexConnection<T> : IKcpMultiplexConnection, IDisposable
    {
        KcpRawChannel CreateRawChannel(int id, T state, KcpRawChannelOptions options = null);

        KcpConversation CreateConversation(int id, T state, KcpConversationOptions options = null);

        void RegisterConversation(IKcpConversation conversation, int id, T state);

        IKcpConversation UnregisterConversation(int id, out T state);
    }
}
