/*
 * Builds the concrete request shapes. DefaultMessage sends "action/" requests whose parameters are
 * URL-encoded key/value pairs, taken from a dictionary or parsed from a query-style string.
 * JCmdMessage sends "jcmd/" commands whose values become extra JSON fields instead of post-data.
 * AuthMessage is a jcmd message carrying the panel user and password with no token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace XTRemote.Server
{
    internal sealed class AuthMessage : JCmdMessage
    {
        internal NetworkCredential Credential { get; private set; }
        internal AuthMessage(DataClient client) : base(client, "xmppAuth")
        {
            // An empty token makes Message.ToString leave out the token field.
            Token = String.Empty;
            Credential = client.PanelCredential;
            values.Add("user", Credential.UserName);
            values.Add("passwd", Credential.Password);
        }
    }

    internal class DefaultMessage : Message
    {
        internal override String Parameter
        {
            get
            {
                // With no parsed pairs the raw base Parameter is sent; otherwise the text is
                // rebuilt from the dictionary, escaping values but not keys, e.g. {a: "x y"} gives
                // "a=x%20y".
                if (this.values.Count == 0)
                {
                    return base.Parameter;
                }
                return String.Join("&", values.Select(n => n.Key + "=" + Uri.EscapeDataString(n.Value)));
            }
        }

        private readonly IDictionary<String, String> values;
        /// <summary>
        /// Exposes the live dictionary, so entries added here change Parameter and what is sent.
        /// </summary>
        internal IDictionary<String, String> Values => values;
        internal DefaultMessage(DataClient client, String action) : base(client, "action/" + action)
        {
            Token = client.Token;
            values = new Dictionary<String, String>();
        }

        internal DefaultMessage(DataClient client, String action, IDictionary<String, String> values) : base(client, "action/" + action)
        {
            Token = client.Token;
            // The caller's dictionary is copied, so later changes to it don't reach the message.
            this.values = values != null ? new Dictionary<String, String>(values) : new Dictionary<String, String>();
        }

        internal DefaultMessage(DataClient client, String action, String parameter) : base(client, "action/" + action)
        {
            values = new Dictionary<String, String>();
            // Stores the raw text through the base setter; it is only sent if no pair below could
            // be parsed.
            Parameter = parameter;
            Token = client.Token;
            if (!String.IsNullOrEmpty(parameter))
            {
                // Example: "a=1&b=x+y" gives {a: "1", b: "x y"}. Pieces without exactly one '=' or
                // with an empty key are skipped, and a repeated key makes Dictionary.Add throw.
                if (parameter.Contains('&'))
                {
                    String[] parameters = parameter.Split('&');
                    foreach (String param in parameters)
                    {
                        String[] pair = param.Split('=');
                        if (pair.Length == 2 && !String.IsNullOrEmpty(pair[0]))
                        {
                            values.Add(pair[0], WebUtility.UrlDecode(pair[1]));
                        }
                    }
                }
                else if (parameter.Contains('='))
                {
                    String[] parameters = parameter.Split('=');
                    if (parameters.Length == 2 && !String.IsNullOrEmpty(parameters[0]))
                    {
                        values.Add(parameters[0], WebUtility.UrlDecode(parameters[1]));
                    }
                }
            }
        }
        public override string ToString()
        {
            return "{" + CRLF + base.ToString() + CRLF + "}";
        }
    }

    internal abstract class JCmdMessage : Message
    {
        protected readonly IDictionary<String, String> values;
        /// <summary>
        /// Always empty, so the base ToString never writes post-data for jcmd messages.
        /// </summary>
        internal override String Parameter { get { return String.Empty; } }
        protected JCmdMessage(DataClient client, String action, IDictionary<String, String> values = null) : base(client, "jcmd/" + action)
        {
            this.values = values != null ? new Dictionary<String, String>(values) : new Dictionary<String, String>();
        }
        public override string ToString()
        {
            // Example: {user: "u", passwd: "p"} appends ",\r\n" plus the lines "user": "u" and
            // "passwd": "p" after the base fields; values are quoted as they are.
            String values = this.values.Count == 0 ? String.Empty : "," + CRLF + String.Join("," + CRLF, this.values.Select(n => "\"" + n.Key + "\": \"" + n.Value + "\""));
            return "{" + CRLF + base.ToString() + values + CRLF + "}";
        }
    }
}
