/*
 * Groups a buffer, its packet header and send statistics in one mutable struct.
 */
namespace XTRemote.Server.Kcp
{
    internal struct KcpSendReceiveBufferItem
    {
        public KcpBuffer Data;
        
        public KcpPacketHeader Segment;
        
        public KcpSendSegmentStats Stats;
    }
}
