/*
 * Holds the bytes answered for an intercepted request, either given up front or filled in later
 * when a reply arrives. The parameterless constructor creates a WaitSimulation: ParseResult stores
 * the reply and signals it, while Wait blocks the caller until that signal or the timeout. Only
 * instances made by the parameterless constructor can be waited on, since the data constructor
 * leaves the awaiter null. After Dispose, ParseResult ignores late replies.
 */
using System;
using System.Diagnostics;
using System.Text;

namespace XTRemote.Server
{
    [DebuggerDisplay("{ToString()}")]
    internal class InterceptionResult : IInterceptionResult, IDisposable
    {
        private WaitSimulation awaiter;
        public Boolean Success { get; private set; }
        public Byte[] Data { get; private set; }

        internal InterceptionResult() : base()
        {
            awaiter = new WaitSimulation();
        }

        internal InterceptionResult(Byte[] data)
        {
            this.Data = data;
            // Success is true exactly when Data is not null, so passing null makes a failed
            // result.
            this.Success = (this.Data != null);
        }

        internal void ParseResult(MessageResult result)
        {
            // Replies for data-built or disposed instances are dropped without touching Data or
            // signalling.
            if (awaiter == null || awaiter.IsDisposed)
            {
                return;
            }
            try
            {
                if (result != null && result.Data != null)
                {
                    this.Data = Encoding.UTF8.GetBytes(result.Data);
                }
                // A null result or null result.Data leaves Data null, so Success stays false.
                this.Success = (this.Data != null);
            }
            catch
            {
                return;
            }
            finally
            {
                // Signalling in finally wakes the waiter even when parsing throws, instead of
                // leaving it blocked until the timeout.
                if (awaiter != null)
                {
                    this.awaiter.Signal();
                }
            }
        }

        internal void Wait(Int32 timeout)
        {
            this.awaiter.WaitOne(timeout);
        }

        public void Dispose()
        {
            if (awaiter != null)
            {
                awaiter.Dispose();
                awaiter = null;
            }
        }

        public override string ToString()
        {
            try
            {
                // A null Data makes GetString throw ArgumentNullException, so the catch falls back
                // to the type name.
                return Encoding.UTF8.GetString(Data);
            }
            catch
            {
                return base.ToString();
            }
        }
    }
}
