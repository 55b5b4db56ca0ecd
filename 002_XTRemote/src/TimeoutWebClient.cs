/*
 * Extends WebClient so each request it builds gets a timeout in milliseconds and, if one was set,
 * a chosen HTTP method. Both are read in GetWebRequest, so a change affects only requests started
 * after it.
 */
using System;
using System.Net;
using System.Net.Http;

namespace XTRemote
{
    public class TimeoutWebClient : WebClient
    {
        /// <summary>
        /// WebRequest's own default, 100 s, until Timeout is set.
        /// </summary>
        private int timeout = 100000;
        private HttpMethod method;

        public new int Timeout
        {
            get
            {
                return this.timeout;
            }
            set
            {
                // Any negative value becomes -1, which WebRequest treats as no timeout.
                this.timeout = value < 0 ? -1 : value;
            }
        }

        public new HttpMethod Method
        {
            get
            {
                // Reports GET while nothing is set. GetWebRequest still keeps the method WebClient
                // chose itself, such as POST for uploads.
                return this.method ?? HttpMethod.Get;
            }
            set
            {
                this.method = value;
            }
        }

        protected override WebRequest GetWebRequest(Uri uri)
        {
            WebRequest w = base.GetWebRequest(uri);
            w.Timeout = this.timeout;

            if (this.method != null)
            {
                w.Method = this.method.Method;
            }

            return w;
        }
    }
}
