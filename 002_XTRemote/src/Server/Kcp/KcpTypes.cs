namespace XTRemote.Server.Kcp
{
    // The KCP transport types that the interfaces and buffer items of this folder name. Nothing
    // outside the folder uses them, so they carry no members.

    public sealed class KcpRawChannel
    {
    }

    public sealed class KcpRawChannelOptions
    {
    }

    public sealed class KcpConversation
    {
    }

    public sealed class KcpConversationOptions
    {
    }

    internal struct KcpBuffer
    {
    }

    internal struct KcpPacketHeader
    {
    }

    internal struct KcpSendSegmentStats
    {
    }
}
