using System;
using System.Threading;

namespace XTRemote
{
    /// <summary>
    /// A wait handle that stays signalled once Signal was called, so a wait that begins after the
    /// signal returns at once. Signal after Dispose does nothing.
    /// </summary>
    public sealed class WaitSimulation : IDisposable
    {
        private readonly object sync = new object();
        private ManualResetEvent handle = new ManualResetEvent(false);

        public bool IsDisposed { get { lock (sync) return handle == null; } }

        public void Signal()
        {
            lock (sync)
                handle?.Set();
        }

        public bool WaitOne() => WaitOne(Timeout.Infinite);

        /// <summary>
        /// True once signalled within the time given in milliseconds, false after it or once
        /// disposed.
        /// </summary>
        public bool WaitOne(int millisecondsTimeout)
        {
            ManualResetEvent current;
            lock (sync)
                current = handle;
            try
            {
                return current != null && current.WaitOne(millisecondsTimeout);
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
        }

        public void Dispose()
        {
            ManualResetEvent current;
            lock (sync)
            {
                current = handle;
                handle = null;
            }
            // Set first, so that a wait still running on another thread ends now.
            current?.Set();
            current?.Dispose();
        }
    }
}
