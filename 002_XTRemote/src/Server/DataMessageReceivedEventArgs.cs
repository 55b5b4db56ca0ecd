using System;

namespace XTRemote.Server
{
    /// <summary>
    /// Carries a parsed reply that IsMessageResultHandled did not consume.
    /// </summary>
    internal class DataMessageReceivedEventArgs : EventArgs
    {
        internal MessageResult Message { get; private set; }
        internal DataMessageReceivedEventArgs(MessageResult message)
        {
            Message = message;
        }
    }
}
