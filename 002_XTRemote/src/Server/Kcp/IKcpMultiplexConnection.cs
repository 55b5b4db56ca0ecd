/*
 * Declares management of conversations and raw channels keyed by an integer id on one disposable
 * connection: checking an id, creating, registering and unregistering, where unregistering returns
 * the removed conversation.
 */
using System;

namespace XTRemote.Server.Kcp
{
    public interface IKcpMultiplexConnection : IDisposable
    {
        bool Contains(int id);

        KcpRawChannel CreateRawChannel(int id, KcpRawChannelOptions options = null);

        KcpConversation CreateConversation(int id, KcpConversationOptions options = null);

        void RegisterConversation(IKcpConversation conversation, int id);

        IKcpConversation UnregisterConversation(int id);
    }
}
