/*
 * Event payload that carries an exception. The constructor does no null check, so Exception may be
 * null.
 */
using System;

namespace XTRemote.Server
{
    internal class ExceptionThrownEventArgs : EventArgs
    {
        public Exception Exception
        {
            get;
        }

        internal ExceptionThrownEventArgs(Exception exception)
            : base()
        {
            Exception = exception;
        }
    }
}
