/*
 * Base for outgoing requests. The constructor gives each message a distinct Uid, copies the
 * client's token and falls back to the client's default timeout. ToString writes the non-empty
 * fields as quoted JSON key/value lines joined by comma and CRLF, without braces, which subclasses
 * add around it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace XTRemote.Server
{
    internal abstract class Message
    {
        protected internal const String CRLF = "\r\n";
        /// <summary>
        /// Shared by all messages; Interlocked keeps Uids distinct across threads.
        /// </summary>
        private static Int32 COUNTER = Int32.MinValue;
        internal String Uid { get; set; }
        internal String Action { get; set; }
        internal virtual String Parameter { get; set; }
        protected internal TimeSpan Timeout { get; protected set; }
        protected internal string Token { get; protected set; }
        protected internal Message(DataClient client, String action, String parameter = default(String), TimeSpan timeout = default(TimeSpan))
        {
            // Increment returns the new value, so subtracting one gives the value before it: the
            // first Uid is "UID_-2147483648", the next "UID_-2147483647".
            Uid = "UID_" + (Interlocked.Increment(ref COUNTER) - 1).ToString(CultureInfo.InvariantCulture);
            Token = client.Token;
            Action = action;
            // A zero TimeSpan means "use the client default", so an explicit zero timeout cannot
            // be asked for.
            Timeout = (timeout == default(TimeSpan) ? client.DefaultTimeout : timeout);
            Parameter = parameter ?? String.Empty;
        }

        public override string ToString()
        {
            List<String> values = new List<String>();
            if (!String.IsNullOrEmpty(Uid))
            {
                values.Add("\"UID\": \"" + Uid + "\"");
            }
            if (!String.IsNullOrEmpty(Action))
            {
                values.Add("\"action\": \"" + Action + "\"");
            }
            if (!String.IsNullOrEmpty(Token))
            {
                values.Add("\"token\": \"" + Token + "\"");
            }
            if (!String.IsNullOrEmpty(Parameter))
            {
                values.Add("\"post-data\": \"" + Parameter + "\"");
            }
            // Example: with only Uid and Action set this yields "UID" and "action" lines joined by
            // ",\r\n"; empty fields add nothing.
            return String.Join("," + CRLF, values);
        }
    }
}
