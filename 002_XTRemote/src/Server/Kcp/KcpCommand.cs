/*
 * Byte-sized command codes 81 to 84 for push, ack, window probe and window size.
 */
namespace XTRemote.Server.Kcp
{
    internal enum KcpCommand : byte
    {
        Push = 81,
        Ack = 82,
        WindowProbe = 83,
        WindowSize = 84,
    }
}
