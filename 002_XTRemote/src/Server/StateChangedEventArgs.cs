/*
 * Event payload carrying a state string. The constructor throws on null, so State is never null.
 */
using System;

namespace XTRemote.Server
{
    internal class StateChangedEventArgs : EventArgs
    {
        public string State
        {
            get;
        }

        internal StateChangedEventArgs(string state)
            : base()
        {
            if (state == null)
            {
                throw new ArgumentNullException("state");
            }

            State = state;
        }
    }
}
