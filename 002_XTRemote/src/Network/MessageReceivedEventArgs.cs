using System;
using System.Collections.Immutable;
using System.Net;

namespace XTRemote.Network
{
    /// <summary>
    /// A message that has arrived from a remote unit, with the end points it came from and went to.
    /// </summary>
    public class MessageReceivedEventArgs : EventArgs
    {
        public ImmutableArray<byte> Message { get; protected set; }

        public EndPoint From { get; protected set; }

        public EndPoint To { get; protected set; }
    }
}
