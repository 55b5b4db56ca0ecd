/*
 * Runs actions on the thread that owns a WPF dispatcher object. Dispatch invokes synchronously
 * when called from another thread, or inline when already on the owning thread. DispatchDelayed
 * waits the given time and then hands the action to Dispatch.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace XTRemote.Common
{
    public static class DispatcherObjectExtensions
    {
        public static bool Dispatch(this DispatcherObject dispatcherObject, Action action)
        {
            if (dispatcherObject == null)
                throw new ArgumentNullException(nameof(dispatcherObject));
            if (action == null)
                throw new ArgumentNullException(nameof(action));
            // Off the owning thread, it falls back to the application dispatcher and returns false
            // without invoking once shutdown has begun or finished.
            if (!dispatcherObject.CheckAccess())
            {
                Dispatcher dispatcher = dispatcherObject.Dispatcher ?? Application.Current.Dispatcher;
                if (dispatcher != null && !dispatcher.HasShutdownStarted && !dispatcher.HasShutdownFinished)
                    try
                    {
                        dispatcher.Invoke(action);
                    }
                    catch (TaskCanceledException)
                    {
                        // A cancelled invoke is reported as false instead of propagating.
                        return false;
                    }
                else
                    return false;
                return true;
            }
            else
            {
                action();
                return true;
            }
        }

        public static async void DispatchDelayed(this DispatcherObject dispatcherObject, Action action,
            TimeSpan delay)
        {
            if (dispatcherObject == null)
                throw new ArgumentNullException(nameof(dispatcherObject));

            if (action == null)
                throw new ArgumentNullException(nameof(action));

            if (delay.TotalMilliseconds <= 0)
                throw new ArgumentOutOfRangeException(nameof(delay));

            // After the delay the continuation calls Dispatch, which marshals to the owning thread
            // if needed; its bool result is discarded.
            await Task.Delay(delay).ContinueWith((t, o) => dispatcherObject.Dispatch(action), null);
        }
    }
}
