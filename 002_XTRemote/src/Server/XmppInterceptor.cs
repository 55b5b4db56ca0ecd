/*
 * Intercepts HTTP requests and answers only URLs under "/action/"; all other requests get null.
 * Without a client token every action gets a failed result. "/action/tokenGet" is answered locally
 * with the token, and ignored paths get null. Any other action becomes a DefaultMessage built from
 * the query string or POST body and is sent through the aggregator. The request thread then blocks
 * until the reply callback signals or the client's DefaultTimeout passes. Requests that give no
 * message get a fixed "result 0" JSON reply.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace XTRemote.Server
{
    internal sealed class XmppInterceptor : IRequestInterceptor
    {
        private readonly DataClient client;
        private readonly MessageAggregator aggregator;
        /// <summary>
        /// Int32 rather than bool so Interlocked.CompareExchange can switch it exactly once.
        /// </summary>
        private Int32 isDisposed;

        public DataClient Client { get { return client; } }

        internal XmppInterceptor(DataClient dataClient)
        {
            client = dataClient;
            aggregator = new MessageAggregator(client);
        }

        public IInterceptionResult Intercept(HttpListenerContext context)
        {
            if (context != null)
            {
                String url = context.Request.RawUrl;
                // Prefix tests are ordinal-style and case-sensitive, so "/Action/" is not
                // intercepted.
                if (url.StartsWith("/action/", StringComparison.InvariantCulture))
                {
                    if (Client.Token == null)
                    {
                        // Null data gives Success false; this check runs first, so even tokenGet
                        // fails without a token.
                        return new InterceptionResult(null);
                    }
                    else if (url.StartsWith("/action/tokenGet", StringComparison.InvariantCulture))
                    {
                        return new InterceptionResult(Encoding.UTF8.GetBytes(
                            "{" +
                            "\n  \"result\" : 1," +
                            "\n  \"message\" : \"" + client.Token + "\"" +
                            "\n}"
                            ));
                    }
                    else if (Constants.WebProxyIgnoredPaths.Any(n => url.StartsWith(n, StringComparison.InvariantCulture)))
                    {
                        // Ignored paths reach this only when a token exists.
                        return null;
                    }
                    Message message = GetMessage(context.Request);
                    if (message != null)
                    {
                        using (InterceptionResult result = new InterceptionResult())
                        {
                            // ParseResult is the reply callback; it fills Data and signals the
                            // wait below.
                            aggregator.Send(message, result.ParseResult);
                            // If no reply comes within DefaultTimeout, Data stays null and Success
                            // false; leaving the using block disposes the awaiter, so a reply that
                            // comes later is ignored.
                            result.Wait((Int32)client.DefaultTimeout.TotalMilliseconds);
                            return result;
                        }
                    }
                    // Reached when GetMessage returns null: a method other than GET or POST, or an
                    // unreadable POST body.
                    return new InterceptionResult(Encoding.UTF8.GetBytes(
                            "{" +
                            "\n  \"result\" : 0," +
                            "\n  \"message\" : \"Diese Aktion wird durch XTRemote nicht unterstützt.\"" +
                            "\n}"
                            ));
                }
            }
            return null;
        }

        private Message GetMessage(HttpListenerRequest request)
        {
            String action = request.RawUrl.Intermediate("/action/", "?");
            String parameters = String.Empty;
            switch (request.HttpMethod)
            {
                case "GET":
                    if (request.RawUrl.Contains("?"))
                    {
                        parameters = request.RawUrl.AfterFirst("?");
                    }
                    break;
                case "POST":
                    // ContentLength64 is -1 when the length is unknown, so such a POST is sent
                    // with empty parameters just like one with no body.
                    if (request.ContentLength64 > 0)
                    {
                        using (MemoryStream mem = new MemoryStream())
                        {
                            if (request.InputStream.CanRead)
                            {
                                request.InputStream.CopyTo(mem);
                            }
                            else
                            {
                                return null;
                            }
                            // The body is decoded with the request's encoding, falling back to
                            // UTF-8.
                            parameters = (request.ContentEncoding ?? Encoding.UTF8).GetString(mem.ToArray());
                        }
                    }
                    break;
                default:
                    return null;
            }
            // The action name is passed without the "action/" prefix, which DefaultMessage adds
            // again.
            return new DefaultMessage(Client, action, parameters);
        }

        public void Dispose()
        {
            // Only the first call, even among concurrent ones, disposes the aggregator; later
            // calls do nothing.
            if (System.Threading.Interlocked.CompareExchange(ref isDisposed, 1, 0) == 0)
            {
                if (aggregator != null)
                {
                    this.aggregator.Dispose();
                }
            }
        }
    }
}
