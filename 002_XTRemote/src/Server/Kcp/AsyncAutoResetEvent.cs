/*
 * Async signal for a single waiter that carries a value. Set either completes the pending
 * WaitAsync or stores the value for the next call. A SpinLock guards all the flags and the stored
 * value. Completion goes through a ManualResetValueTaskSourceCore, which GetResult resets so the
 * same instance can be awaited again.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Sources;

namespace XTRemote.Server.Kcp
{
    //async auto reset event
    internal class AsyncAutoResetEvent<T> : IValueTaskSource<T>
    {
        private ManualResetValueTaskSourceCore<T> rvtsc;
        private SpinLock synclock;
        /// <summary>
        /// True while a value from Set is stored and has not yet been taken by WaitAsync.
        /// </summary>
        private bool isSet = false;
        /// <summary>
        /// True from the moment a WaitAsync call returns a pending ValueTask until its result is
        /// read.
        /// </summary>
        private bool activeWait = false;
        /// <summary>
        /// Marks that the pending wait has already been completed, so SetResult is never called
        /// twice for one version.
        /// </summary>
        private bool signaled = false;
        private T value;

        public AsyncAutoResetEvent()
        {
            rvtsc = new ManualResetValueTaskSourceCore<T>
            {
                RunContinuationsAsynchronously = true
            };
            synclock = new SpinLock();
        }
        
        T IValueTaskSource<T>.GetResult(short token)
        {
            try
            {
                return rvtsc.GetResult(token);
            }
            finally
            {
                // Reset advances Version, so the next WaitAsync gets a fresh token. Clearing
                // activeWait and signaled lets a new waiter register.
                rvtsc.Reset();
                bool acquired = false;
                try
                {
                    synclock.Enter(ref acquired);
                    activeWait = false;
                    signaled = false;
                }
                finally
                {
                    if (acquired)
                    {
                        synclock.Exit();
                    }
                }
            }
        }

        ValueTaskSourceStatus IValueTaskSource<T>.GetStatus(short token)
        {
            return rvtsc.GetStatus(token);
        }

        void IValueTaskSource<T>.OnCompleted(Action<object> continuation, object state, short token, ValueTaskSourceOnCompletedFlags flags)
        {
            rvtsc.OnCompleted(continuation, state, token, flags);
        }

        public ValueTask<T> WaitAsync()
        {
            bool acquired = false;
            try
            {
                synclock.Enter(ref acquired);
                if (activeWait)
                {
                    // A second concurrent waiter gets a faulted task instead of a thrown
                    // exception.
                    return new ValueTask<T>(Task.FromException<T>(new InvalidOperationException("Another thread is already waiting.")));
                }
                // A stored value is returned synchronously and then cleared. Only one value is
                // kept, so Set(1), Set(2), WaitAsync() yields 2.
                if (isSet)
                {
                    isSet = false;
                    T item = value;
                    value = default(T);
                    return new ValueTask<T>(item);
                }
                activeWait = true;
                return new ValueTask<T>(this, rvtsc.Version);
            }
            finally
            {
                if (acquired)
                {
                    synclock.Exit();
                }
            }
        }

        public void Set(T value)
        {
            bool acquired = false;
            try
            {
                synclock.Enter(ref acquired);
                // If a waiter has already been signaled but has not read its result, the new value
                // is stored instead. For example, Set(a) completes the waiter, then Set(b) arrives
                // before GetResult, so b waits for the next WaitAsync.
                if (activeWait && !signaled)
                {
                    signaled = true;
                    rvtsc.SetResult(value);
                }
                else
                {
                    isSet = true;
                    this.value = value;
                }
            }
            finally
            {
                if (acquired)
                {
                    synclock.Exit();
                }
            }
        }
    }
}
