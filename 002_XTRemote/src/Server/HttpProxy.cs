using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace XTRemote.Server
{
    /// <summary>
    /// Implements an HTTP proxying server.
    /// </summary>
    internal class HttpProxy : IDisposable
    {
        private NetworkCredential targetCredential;
        internal HttpProxy(string targetUrl, params string[] prefixes) : this(new Uri(targetUrl), prefixes) { }
        internal HttpProxy(Uri targetUrl, params Uri[] prefixes)
            : this(targetUrl, prefixes.Select(n => n.ToString()).ToArray()) { }
        internal HttpProxy(Uri targetUrl, params string[] prefixes)
        {
            if (targetUrl == null)
                throw new ArgumentNullException(nameof(targetUrl));
            if (prefixes == null)
                throw new ArgumentNullException(nameof(prefixes));
            if (prefixes.Length == 0)
                throw new ArgumentException(null, nameof(prefixes));
            this.Policy = XTPolicy.Unknown;
            this.RewriteTargetInText = true;
            this.RewriteHost = true;
            this.RewriteReferer = true;
            this.TargetUrl = targetUrl;
            this.targetHost = targetUrl.Host;
            this.targetPort = targetUrl.Port;
            this.targetPath = targetUrl.AbsolutePath;
            this.Prefixes = prefixes.ToList().AsReadOnly();
            this.listener = new HttpListener();
            foreach (string prefix in prefixes)
                this.listener.Prefixes.Add(prefix);
        }
        ~HttpProxy() => this.Dispose();

        readonly HttpClient client = new HttpClient();
        readonly CancellationTokenSource tokenSource = new CancellationTokenSource();
        readonly HttpListener listener;
        readonly int targetPort; // Port of the target server to proxy.
        readonly string targetHost; // Host of the target server to proxy.
        readonly string targetPath;
        int isDisposed = 0;
        int numConnections = 0;

        public NetworkCredential TargetCredential { get => targetCredential; internal set => targetCredential = value; }
        /// <summary>
        /// Target URI to proxy.
        /// </summary>
        public Uri TargetUrl { get; }
        /// <summary>
        /// The prefixes handled by the proxy.
        /// </summary>
        public ReadOnlyCollection<string> Prefixes { get; }
        /// <summary>
        /// Indicates if the proxy should rewrite target URI's in text-based content to be relative to the proxy.
        /// </summary>
        public bool RewriteTargetInText { get; internal set; }
        /// <summary>
        /// Indicates if the proxy should rewrite the host header on proxied requests.
        /// </summary>
        public bool RewriteHost { get; internal set; }
        /// <summary>
        /// Indicates if the proxy should rewrite the referer header on proxied requests.
        /// </summary>
        public bool RewriteReferer { get; internal set; }
        /// <summary>
        /// The access policy the current session uses.
        /// </summary>
        internal XTPolicy Policy { get; set; }
        /// <summary>
        /// Optional interceptor for processing requests before they go to the proxied target.
        /// </summary>
        public IRequestInterceptor Interceptor { get; internal set; }

        /// <summary>
        /// Starts the http proxy server asynchronously.
        /// </summary>
        public bool Start()
        {
            try { this.listener.Start(); }
            catch { return false; }
            try
            {
                listener.BeginGetContext(ProcessRequest, null);
            }
            catch (HttpListenerException)
            {
                return false;
            }
            return true;
        }

        private async void ProcessRequest(IAsyncResult result)
        {
            try
            {
                if (!this.listener.IsListening || this.tokenSource.IsCancellationRequested)
                    return; // The server has been stopped.
                HttpListenerContext context = this.listener.EndGetContext(result);
                this.listener.BeginGetContext(this.ProcessRequest, null);
                await this.ProcessRequest(context).ConfigureAwait(true);
            }
            catch (HttpListenerException) { }
        }

        /// <summary>
        /// Async requests processing logic.
        /// </summary>
        /// <param name="context">Listener context.</param>
        protected virtual async Task ProcessRequest(HttpListenerContext context)
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));
            if (this.tokenSource.IsCancellationRequested) return;
            try
            {
                Interlocked.Increment(ref numConnections);
                string url = context.Request.RawUrl;
                if (url.Contains("action/login"))
                    url = url.Replace("action/login", $"setting/index{(int)this.Policy}.htm");
                IInterceptionResult response = null;
                if (this.Interceptor != null)
                    response = this.Interceptor.Intercept(context);
                if (response != null)
                {
                    if (response.Success)
                    {
                        Stream os = context.Response.OutputStream;
                        try
                        {
                            context.Response.ProtocolVersion = new Version(1, 1);
                            context.Response.StatusCode = (int)HttpStatusCode.OK;
                            context.Response.StatusDescription = HttpStatusCode.OK.ToString();
                            context.Response.Headers["Content-Type"] = "application/json; charset=utf-8";
                            context.Response.Headers["Cache-control"] = "no-cache";
                            context.Response.Headers["Pragma"] = "no-cache";
                            context.Response.Headers["Expires"] = "0";
                            using (MemoryStream s = new MemoryStream(response.Data))
                                await s.CopyToAsync(context.Response.OutputStream, 1024, this.tokenSource.Token)
                                    .ConfigureAwait(false);
                        }
                        finally
                        {
                            os?.Dispose();
                        }
                    }
                    else
                    {
                        context.Response.ProtocolVersion = new Version(1, 1);
                        context.Response.StatusCode = (int)HttpStatusCode.NotFound;
                        context.Response.StatusDescription = HttpStatusCode.NotFound.ToString();
                        context.Response.Headers["Cache-control"] = "no-cache";
                        context.Response.Headers["Pragma"] = "no-cache";
                        context.Response.Close();
                    }
                }
                else
                {
                    string targetBase = this.TargetUrl.GetComponents(UriComponents.SchemeAndServer, UriFormat.Unescaped) + this.targetPath.TrimEnd('/');
                    using (HttpRequestMessage proxyRequest = new HttpRequestMessage(
                      new HttpMethod(context.Request.HttpMethod), targetBase + url))
                    {
                        proxyRequest.Version = context.Request.ProtocolVersion;
                        if (context.Request.HasEntityBody)
                            proxyRequest.Content = new StreamContent(context.Request.InputStream);
                        string requestHost = null;
                        foreach (string requestHeader in context.Request.Headers)
                        {
                            string headerValue = context.Request.Headers[requestHeader];
                            if (requestHeader == "Content-Length" && headerValue == "0")
                                continue;
                            bool isContentHeader = false;
                            switch (requestHeader)
                            {
                                case "Content-Disposition":
                                case "Content-Encoding":
                                case "Content-Language":
                                case "Content-Length":
                                case "Content-Location":
                                case "Content-MD5":
                                case "Content-Range":
                                case "Content-Type":
                                case "Expires":
                                case "Last-Modified":
                                case "Allow":
                                    isContentHeader = true;
                                    break;
                                case "Host":
                                    requestHost = headerValue;
                                    if (this.RewriteHost)
                                        headerValue = string.Format("{0}:{1}", this.TargetUrl.Host, this.TargetUrl.Port);
                                    break;
                                case "Referer":

                                    if (this.RewriteReferer && Uri.TryCreate(headerValue, UriKind.Absolute, out var referer))
                                        headerValue = new UriBuilder(referer)
                                        {
                                            Host = this.TargetUrl.Host,
                                            Port = this.TargetUrl.Port
                                        }.ToString();
                                    break;
                                case "Authorization":
                                    if (this.targetCredential != null)
                                        headerValue = "Basic " + Convert.ToBase64String(
                                            ASCIIEncoding.ASCII.GetBytes($"{targetCredential.UserName}:{targetCredential.Password}"));
                                    break;
                            }
                            if (isContentHeader)
                            {
                                if (proxyRequest.Content != null)
                                    proxyRequest.Content.Headers.Add(requestHeader, headerValue);
                            }
                            else
                                proxyRequest.Headers.Add(requestHeader, headerValue);
                        }
                        if (!proxyRequest.Headers.Contains("Authorization") && this.targetCredential != null)
                            proxyRequest.Headers.Add("Authorization", "Basic " + Convert.ToBase64String(
                                ASCIIEncoding.ASCII.GetBytes($"{targetCredential.UserName}:{targetCredential.Password}")));
                        if (this.tokenSource.IsCancellationRequested) return;
                        using (HttpResponseMessage targetResponse = await this.client.SendAsync(
                            proxyRequest, this.tokenSource.Token).ConfigureAwait(false))
                        {
                            Stream os = context.Response.OutputStream;
                            try
                            {
                                context.Response.ProtocolVersion = targetResponse.Version;
                                context.Response.StatusCode = (int)targetResponse.StatusCode;
                                context.Response.StatusDescription = targetResponse.ReasonPhrase;
                                // Copy and add back header values to our response.
                                _ = targetResponse.Headers.TransferEncoding;
                                foreach (var targetHeader in targetResponse.Headers)
                                    context.Response.AddHeader(targetHeader.Key,
                                        string.Join(", ", targetHeader.Value));
                                foreach (var targetContentHeader in targetResponse.Content.Headers)
                                    // Skip Content-Length when copying the content headers.
                                    if (!targetContentHeader.Key.StartsWith("Content-Length",
                                        StringComparison.InvariantCultureIgnoreCase))
                                        context.Response.Headers.Add(targetContentHeader.Key,
                                            string.Join(", ", targetContentHeader.Value));
                                string content = context.Response.ContentType;
                                if (this.RewriteTargetInText && requestHost != null && content != null &&
                                    (content.IndexOf("text/html", StringComparison.InvariantCultureIgnoreCase) >= 0 ||
                                     content.IndexOf("application/json", StringComparison.InvariantCultureIgnoreCase) >= 0))
                                {
                                    using (MemoryStream m = new MemoryStream())
                                    using (Stream s = await targetResponse.Content.ReadAsStreamAsync().ConfigureAwait(false))
                                    {
                                        await s.CopyToAsync(m).ConfigureAwait(false);
                                        var encoder = context.Response.ContentEncoding ?? Encoding.UTF8;
                                        string replaced = encoder.GetString(m.ToArray());
                                        string oldValue = string.Format("//{0}:{1}{2}", this.targetHost, this.targetPort, this.targetPath);
                                        string newValue = string.Format("//{0}/", requestHost);
                                        if (TryReplace(replaced, oldValue, newValue, out string newText))
                                        {
                                            byte[] buffer = encoder.GetBytes(newText);
                                            using (MemoryStream replacedStream = new MemoryStream(buffer))
                                            {
                                                replacedStream.Position = 0;
                                                await replacedStream.CopyToAsync(context.Response.OutputStream, 1024, this.tokenSource.Token)
                                                    .ConfigureAwait(false);
                                            }
                                        }
                                        else
                                        {
                                            m.Position = 0;
                                            await m.CopyToAsync(context.Response.OutputStream, 1024, this.tokenSource.Token)
                                                    .ConfigureAwait(false);
                                        }
                                    }
                                }
                                else
                                    using (Stream s = await targetResponse.Content.ReadAsStreamAsync().ConfigureAwait(false))
                                        await s.CopyToAsync(context.Response.OutputStream, 1024, this.tokenSource.Token)
                                            .ConfigureAwait(false);
                            }
                            finally
                            {
                                os?.Dispose();
                            }
                        }
                    }
                }
            }
            catch (TaskCanceledException) { }
            catch (HttpListenerException) { }
            catch (HttpRequestException)
            {
                // The target could not be reached.
                context.Response.StatusCode = (int)HttpStatusCode.BadGateway;
                context.Response.Close();
            }
            finally
            {
                Interlocked.Decrement(ref numConnections);
            }
        }

        private static bool TryReplace(string input, string oldValue, string newValue, out string result)
        {
            if (string.IsNullOrEmpty(input) || string.IsNullOrEmpty(oldValue))
            {
                result = input;
                return false;
            }
            int len = oldValue.Length;
            StringBuilder builder = new StringBuilder(input.Length);
            bool replaced = false;
            int j = 0;
            for (int i = 0; i < input.Length; i++)
            {
                char c = input[i];
                if (j > 0)
                {
                    if (c == oldValue[j])
                    {
                        j++;
                        if (len == j)
                        {
                            replaced = true;
                            builder.Append(newValue);
                            j = 0;
                        }
                    }
                    else
                    {
                        // The partial match is dropped: its first character is kept and the search
                        // resumes right after it, so an occurrence starting inside it is found.
                        builder.Append(input[i - j]);
                        i -= j;
                        j = 0;
                    }
                }
                else if (c == oldValue[0])
                {
                    if (len == 1)
                    {
                        replaced = true;
                        builder.Append(newValue);
                    }
                    else
                        j = 1;
                }
                else
                    builder.Append(c);
            }
            for (int k = 0; k < j; k++)
                builder.Append(input[input.Length - j + k]);
            if (replaced)
            {
                result = builder.ToString();
                return true;
            }
            result = input;
            return false;
        }

        /// <summary>
        /// Stops the http proxy server.
        /// </summary>
        public void Stop()
        {
            this.listener.Stop();
            this.tokenSource.Cancel();
        }

        /// <summary>
        /// Triggers Stop(), disposes of the listener and other resources.
        /// </summary>
        public void Dispose()
        {
            // Ensure one call to dispose cycle.
            if (Interlocked.CompareExchange(ref this.isDisposed, 1, 0) == 0)
            {
                this.Stop();
                (this.listener as IDisposable)?.Dispose();
                this.client?.Dispose();
                this.tokenSource?.Dispose();
            }
        }

        public override string ToString()
            => $"{nameof(HttpProxy)}: {string.Join(", ", this.Prefixes)} => {this.TargetUrl} (Active: {Thread.VolatileRead(ref this.numConnections)})";
    }
}
