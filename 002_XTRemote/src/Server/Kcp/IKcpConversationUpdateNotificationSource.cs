/*
 * Exposes a read-only packet buffer together with a Release method.
 */
using System;

namespace XTRemote.Server.Kcp
{
    internal interface IKcpConversationUpdateNotificationSource
    {
        ReadOnlyMemory<byte> Packet { get; }

        void Release();
    }
}
