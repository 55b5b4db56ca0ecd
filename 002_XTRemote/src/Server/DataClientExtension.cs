/*
 * Extension helpers for sending actions and checking Jids. Each Send overload rejects a null
 * client or action, wraps the action and its optional parameter in a DefaultMessage bound to that
 * client, and passes it to SendMessage. IsFullJid reports whether a Jid carries a resource.
 */
using Matrix;
using System;
using System.Collections.Generic;

namespace XTRemote.Server
{
    internal static class DataClientExtension
    {
        internal static void Send(this DataClient value, string action)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            if (action == null)
            {
                throw new ArgumentNullException("action");
            }

            value.SendMessage(new DefaultMessage(value, action));
        }

        /// <summary>
        /// Single-string parameter variant. The parameter may be null and is passed on to
        /// DefaultMessage unchanged.
        /// </summary>
        internal static void Send(this DataClient value, string action, string parameter = null)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            if (action == null)
            {
                throw new ArgumentNullException("action");
            }

            value.SendMessage(new DefaultMessage(value, action, parameter));
        }

        /// <summary>
        /// Dictionary variant with the same checks as the other overloads. A null dictionary is
        /// passed on to DefaultMessage as is.
        /// </summary>
        internal static void Send(this DataClient value, string action, IDictionary<string, string> parameter = null)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            if (action == null)
            {
                throw new ArgumentNullException("action");
            }

            value.SendMessage(new DefaultMessage(value, action, parameter));
        }

        internal static bool IsFullJid(this Jid value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            // Only a non-empty Resource makes the Jid full, so a bare Jid with a null or ""
            // resource returns false.
            return !String.IsNullOrEmpty(value.Resource);
        }
    }
}
