using System;
using System.Net;

namespace XTRemote
{
    internal static class Constants
    {
        /// <summary>
        /// How long a reply of the panel is waited for.
        /// </summary>
        internal static readonly TimeSpan DefaultXmppTimeout = TimeSpan.FromSeconds(10);

        /// <summary>
        /// The XMPP resource this program signs in with.
        /// </summary>
        internal const string ClientResource = "XTRemote";

        /// <summary>
        /// The /action/ paths that go to the proxy target instead of over XMPP. HttpProxy rewrites
        /// /action/login to the page of the panel's policy.
        /// </summary>
        internal static readonly string[] WebProxyIgnoredPaths = { "/action/login" };

        /// <summary>
        /// A device's factory credential, used when a caller gives none.
        /// </summary>
        internal static readonly NetworkCredential NetworkCredential = new NetworkCredential("admin", "admin");
    }
}
