/*
 * Rewrites the address of GET requests in an HttpClient handler pipeline before handing them to
 * the inner handler, while POST and other methods pass through unchanged. The constructor stores
 * the base address as a prefix, and Redirect swaps that prefix text for a fixed address.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace XTRemote.Server
{
    internal sealed class OverrideHandler : DelegatingHandler
    {
        private readonly NetworkCredential credential;
        private readonly Uri url;
        private readonly String uriStart;

        internal OverrideHandler(Uri address, NetworkCredential xmppCredential)
        {
            credential = xmppCredential;
            url = address;
            // Trim('/') strips slashes from both ends, so the stored prefix ends without a slash.
            uriStart = url.AbsoluteUri.Trim('/');
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (request.Method == HttpMethod.Get) { return GetAsync(request, cancellationToken); }
            if (request.Method == HttpMethod.Post) { return PostAsync(request, cancellationToken); }
            return base.SendAsync(request, cancellationToken);
        }

        private Task<HttpResponseMessage> GetAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            return base.SendAsync(Redirect(request), cancellationToken);
        }

        private Task<HttpResponseMessage> PostAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            return base.SendAsync(request, cancellationToken);
        }

        private HttpRequestMessage Redirect(HttpRequestMessage httpRequest)
        {
            Uri newUri;
            // Replace changes every occurrence of the prefix, not only a leading one; if the
            // result is not a valid absolute URI, the request keeps its address.
            if (Uri.TryCreate(httpRequest.RequestUri.AbsoluteUri.Replace(uriStart, "https://content.vendor.example/content/{0}/"), UriKind.Absolute, out newUri))
            {
                // The same message is changed in place and returned.
                httpRequest.RequestUri = newUri;
            }
            return httpRequest;
        }
    }
}
