/*
 * NetworkCredential that also carries a separate XMPP password. The setter turns null into an
 * empty string, so XmppPassword is never null.
 */
using System;
using System.Net;

namespace XTRemote.Server
{
    public class XmppNetworkCredential : NetworkCredential
    {
        private string xmpp;

        public string XmppPassword
        {
            get
            {
                return xmpp;
            }

            set
            {
                xmpp = value ?? String.Empty;
            }
        }

        public XmppNetworkCredential(
            string username,
            string password,
            string xmppPassword)
            : base(username, password)
        {
            XmppPassword = xmppPassword;
        }

        public XmppNetworkCredential(NetworkCredential credential, string xmppPassword)
            : base(credential?.UserName, credential?.Password)
        {
            XmppPassword = xmppPassword;
        }
    }
}
