/*
 * Makes a SocketAsyncEventArgs awaitable. When a socket operation finishes asynchronously,
 * OnCompleted completes the value-task source, and WaitAsync returns a ValueTask tied to the
 * current version. Reset must run before the args are reused, because the source can complete only
 * once per version.
 */
using System;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using System.Threading.Tasks.Sources;

namespace XTRemote.Server.Kcp
{
    internal class AwaitableSocketAsyncEventArgs : SocketAsyncEventArgs, IValueTaskSource
    {
        private ManualResetValueTaskSourceCore<bool> _mrvtsc = new ManualResetValueTaskSourceCore<bool>
        {
            RunContinuationsAsynchronously = true
        };

        void IValueTaskSource.GetResult(short token)
        {
            _mrvtsc.GetResult(token);
        }

        ValueTaskSourceStatus IValueTaskSource.GetStatus(short token)
        {
            return _mrvtsc.GetStatus(token);
        }

        void IValueTaskSource.OnCompleted(Action<object> continuation, object state, short token, ValueTaskSourceOnCompletedFlags flags)
        {
            _mrvtsc.OnCompleted(continuation, state, token, flags);
        }

        protected override void OnCompleted(SocketAsyncEventArgs e)
        {
            // The result carries no status, so success or failure stays on the event args
            // themselves, for example in SocketError.
            _mrvtsc.SetResult(true);
        }

        public ValueTask WaitAsync()
        {
            return new ValueTask(this, _mrvtsc.Version);
        }

        public void Reset()
        {
            _mrvtsc.Reset();
        }
    }
}
