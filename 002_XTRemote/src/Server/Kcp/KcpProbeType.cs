/*
 * Flags enum, so AskSend and AskTell combine; value 3 means both are set.
 */
using System;

namespace XTRemote.Server.Kcp
{
    [Flags]
    internal enum KcpProbeType
    {
        None = 0,
        AskSend = 1,
        AskTell = 2,
    }
}
