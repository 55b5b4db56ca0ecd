/*
 * Carries a log line together with its MAC; the constructor rejects an empty MAC or a null
 * message, so handlers can rely on both.
 */
using System;
using XTRemote.Core;

namespace XTRemote.Server
{
    public sealed class LogMessageEventArgs : EventArgs
    {
        public MAC MAC { get; }
        public String Message { get; }
        internal LogMessageEventArgs(MAC mac, String message) : base()
        {
            if (MAC.IsEmpty(mac)) throw new ArgumentNullException(nameof(mac));
            if (message == null) throw new ArgumentNullException(nameof(message));
            this.MAC = mac;
            this.Message = message;
        }
    }
}
