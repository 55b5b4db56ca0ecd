/*
 * Uploads firmware images to networked devices over HTTP, waits for each device to answer again,
 * and sends query requests to them. FlashXT2 fetches a token from /action/tokenGet and builds a
 * multipart body with a random boundary through PostFormData. It then posts the body through
 * HttpWebRequest with Basic authorization and an X-Token header. FlashXT1 builds the whole raw
 * HTTP request with CreatePOST, using a fixed boundary, and sends it over a TCP socket on port 80.
 * It succeeds only when the reply names successReboot.htm. Both upload paths finish in PingWait,
 * while ExecuteDeviceRequest and its async twin build a query with WithQuery and download the
 * reply, sharing the static cachePolicy.
 */
namespace XTRemote.Core
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Cache;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using Log;

    /// <summary>
    /// All members are static and hold no mutable state; every call blocks or awaits on network
    /// I/O, and the flashing methods also sleep the calling thread.
    /// </summary>
    internal static class Flasher
    {
#pragma warning disable S1075 // URIs should not be hardcoded
        /// <summary>
        /// Passed as the User-Agent for FlashXT2's post; the raw request built by CreatePOST
        /// carries its own User-Agent inside headerString.
        /// </summary>
        private const string UserAgent = "Mozilla/5.0 (Windows NT 10.0; WOW64; rv:42.0) Gecko/20100101 Firefox/42.0";
#pragma warning restore S1075

        /// <summary>
        /// Shared by ExecuteDeviceRequestAsync and DownloadString so each query reaches the device
        /// instead of being answered from a local cache.
        /// </summary>
        private static readonly HttpRequestCachePolicy cachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.BypassCache);

        /// <summary>
        /// FlashXT2 uses this as both key and value of a plain form field, so the posted body holds
        /// a part named "filename" whose content is the text "filename".
        /// </summary>
        private const string Filename = "filename";
        /// <summary>
        /// The header block has no closing empty line here; CreatePOST appends the authorization
        /// line and the empty line that ends the block. {0} is the request target, {1} the host and {2} the
        /// body length. The Content-Type boundary has two fewer leading dashes than the delimiter
        /// lines in the body, because multipart delimiters are the boundary prefixed with "--".
        /// </summary>
        private const string headerString =
            "POST {0} HTTP/1.1\r\n" +
            "Accept: text/html, application/xhtml+xml, */*\r\n" +
            "Referer: http://{1}/setting/index.htm\r\n" +
            "Accept-Language: de-DE\r\n" +
            "Content-Type: multipart/form-data; boundary=---------------------------7e03ac269032e\r\n" +
            "User-Agent: Mozilla/5.0 (Windows NT 6.1; WOW64; Trident/7.0; rv:11.0) like Gecko\r\n" +
            "Accept-Encoding: gzip, deflate\r\n" +
            "Connection: close\r\n" +
            "Content-Length: {2}\r\n" +
            "DNT: 1\r\n" +
            "Host: {1}\r\n" +
            "Pragma: no-cache\r\n";
        /// <summary>
        /// Opens the single file part; CreatePOST places the payload bytes directly after the blank
        /// line that ends these part headers.
        /// </summary>
        private const string boundaryStart = "-----------------------------7e03ac269032e\r\n" +
                                             "Content-Disposition: form-data; name=\"file\"; filename=\"firmware.img\"\r\n" +
                                             "Content-Type: application/octet-stream\r\n" +
                                             "\r\n";
        /// <summary>
        /// The leading CRLF ends the file data before the next delimiter, and the trailing "--" on
        /// the last delimiter closes the multipart body.
        /// </summary>
        private const string boundaryEnd = "\r\n" +
                                           "-----------------------------7e03ac269032e\r\n" +
                                           "Content-Disposition: form-data; name=\"submit\"\r\n" +
                                           "\r\n" +
                                           "Update starten\r\n" +
                                           "-----------------------------7e03ac269032e--\r\n";
        // -----------------------------7e03ac269032e
        // Content-Disposition: form-data; name="file"; filename="firmware.img"
        // Content-Type: application/octet-stream
        //
        // sxfhrh...
        // -----------------------------7e03ac269032e
        // Content-Disposition: form-data; name="submit"
        //
        // Update starten
        // -----------------------------7e03ac269032e--

        internal static bool FlashXT2(Uri postUri, NetworkCredential credential, byte[] data, string referer = null)
        {
            // Argument checks throw before any network traffic; every later failure is logged and
            // reported as false instead.
            if (postUri == null)
            {
                throw new ArgumentNullException(nameof(postUri));
            }

            if (credential == null)
            {
                throw new ArgumentNullException(nameof(credential));
            }

            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }
            // A missing token only logs; the upload continues with token null, and PostForm then
            // sends no X-Token header.
            if (!TryGetToken(postUri, credential, out var token))
            {
                Logger.Add(LogentryType.Debug, "No token.");
            }

            // GetMultipartFormData writes the string value as a plain text part and the
            // FileParameter as a file part; with no file name set, that part's filename falls back
            // to its key "file".
            var form = new Dictionary<string, object>();
            form.Add(Filename, Filename);
            form.Add("file", new FileParameter(data));

            Logger.Debug("Flashing started");

            HttpWebResponse response = null;
            try
            {
                // PostForm wraps setup and send failures, and its GetResponse throws WebException
                // on error statuses; both reach the catch below and yield false.
                response = PostFormData.MultipartFormDataPost(postUri.OriginalString, UserAgent, form, credential, referer, token);

                // The reply body is read to the end and discarded; only the absence of an
                // exception counts as a successful upload.
                using var reader = new StreamReader(response.GetResponseStream());
                reader.ReadToEnd();
                response.Close();
            }
            catch (Exception e)
            {
                Logger.Add(e);
                return false;
            }
            finally
            {
                // response stays null when the post threw before returning, so this check keeps
                // the finally block from dereferencing null.
                if (response != null)
                {
                    response.Dispose();
                }
            }

            // Waiting needs a literal IP address; a host name returns false without probing, even
            // after the upload went through.
            if (IPAddress.TryParse(postUri.Host, out var ipaddress))
            {
                return PingWait(ipaddress);
            }

            return false;
        }

        internal static bool FlashXT1(Uri postUri, NetworkCredential credential, byte[] data)
        {
            if (postUri == null)
            {
                throw new ArgumentNullException(nameof(postUri));
            }

            if (credential == null)
            {
                throw new ArgumentNullException(nameof(credential));
            }

            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            var ipAdrString = postUri.Host;
            if (!IPAddress.TryParse(ipAdrString, out var ipAdr))
            {
                throw new ArgumentException("Invalid IP-Address: " + ipAdrString, nameof(postUri));
            }

            // Stays false unless the reply carries the reboot marker and PingWait then sees the
            // device answer again.
            var response = false;

            // The complete request, headers included, is built in memory before connecting, so the
            // whole firmware image is held twice: once as data and once inside postData.
            var postData = CreatePOST(postUri, data, credential);

            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                // Port 80 is fixed and postUri's port is ignored; the path reaches the device only
                // through the request line written by CreatePOST.
                socket.Connect(new IPEndPoint(ipAdr, 80));
                if (socket.Connected)
                {
                    // This Send overload reports socket errors through error instead of throwing,
                    // so the result is checked explicitly; the exception thrown here is caught
                    // below and logged.
                    socket.Send(postData, 0, postData.Length, SocketFlags.None, out var error);
                    if (error != SocketError.Success)
                    {
                        throw new Exception("Sending data by socket failed: " + error);
                    }

                    var result = "";
                    int bytes;
                    var buffer = new byte[1024];
                    // This reads until the device closes the connection, as the request's
                    // Connection header asks, when Receive returns 0. The reply is accumulated
                    // as ASCII in 1024-byte chunks.
                    do
                    {
                        bytes = socket.Receive(buffer, buffer.Length, SocketFlags.None);
                        // ASCII decoding maps each byte to one character, so chunk borders cannot
                        // split a character; bytes above 127 become "?", which does not affect the
                        // plain-text marker search.
                        result += Encoding.ASCII.GetString(buffer, 0, bytes);
                    } while (bytes > 0);

                    // Success is detected only by this substring anywhere in the raw reply,
                    // headers included; any other reply returns false without waiting.
                    if (result.Contains("successReboot.htm"))
                    {
                        response = PingWait(ipAdr);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Add(e);
                response = false;
            }

            return response;
        }

        /// <summary>
        /// Synchronous query: checks arguments, requests a token, rebuilds the URI with the given
        /// parameters and downloads the reply as a string, returning true only for a non-null
        /// reply.
        /// </summary>
        internal static bool ExecuteDeviceRequest(Uri uri, out string fullresponse, IDictionary<string, string> parameters = null, NetworkCredential credential = null)
        {
            // fullresponse stays null and the result is false when the download fails.
            if (uri == null)
            {
                throw new ArgumentNullException(nameof(uri));
            }

            if (credential == null)
            {
                throw new ArgumentNullException(nameof(credential));
            }

            var host = uri.Host;
            // Only hosts written as literal IP addresses are accepted; anything else throws
            // ArgumentException before any request is made.
            if (!IPAddress.TryParse(host, out var ipAdr))
            {
                throw new ArgumentException("Invalid IP-Address: " + host, nameof(uri));
            }

            if (!TryGetToken(uri, credential, out string token))
            {
                Logger.Add(LogentryType.Debug, "No token.");
            }

            // Set here, after the checks that can throw, so every path that returns normally has
            // assigned the out parameter.
            fullresponse = null;
            // A null parameters dictionary yields no query, and any query already on uri is
            // dropped by WithQuery.
            uri = WithQuery(uri, parameters);

            try
            {
                // DownloadString catches WebException itself and returns null, so this catch sees
                // only other exceptions; both outcomes make the method return false.
                fullresponse = DownloadString(uri, credential);
            }
            catch (Exception e)
            {
                Logger.Add(e);
                return false;
            }

            return fullresponse != null;
        }

        internal static async Task<string> ExecuteDeviceRequestAsync(Uri uri, IDictionary<string, string> parameters = null, NetworkCredential credential = null)
        {
            if (uri == null)
            {
                throw new ArgumentNullException(nameof(uri));
            }

            if (credential == null)
            {
                throw new ArgumentNullException(nameof(credential));
            }

            var host = uri.Host;
            if (!IPAddress.TryParse(host, out var ipAdr))
            {
                throw new ArgumentException("Invalid IP-Address: " + host, nameof(uri));
            }

            string token = null;
            if (!TryGetToken(uri, credential, out token))
            {
                Logger.Add(LogentryType.Debug, "No token.");
            }

            uri = WithQuery(uri, parameters);
            string response = null;

            // Timeout is 10000 as in DownloadString; Proxy null sends requests straight to the
            // device, and credential is never null here because of the check above.
            using (var webclient = new TimeoutWebClient
                   {
                       Credentials = credential ?? Constants.NetworkCredential,
                       CachePolicy = cachePolicy,
                       Timeout = 10000,
                       Proxy = null
                   })
            {
                // Headers is filled only when empty so the Accept, encoding and token headers
                // below can always be added.
                if (webclient.Headers == null)
                {
                    webclient.Headers = new WebHeaderCollection();
                }
                webclient.Headers.Add(HttpRequestHeader.Accept, "text/html, application/xhtml+xml, */*");
                webclient.Headers.Add("Accept-Encoding", "gzip, deflate");
                // X-Token is sent only when TryGetToken succeeded; otherwise the request goes out
                // with the credentials alone.
                if (token != null)
                {
                    webclient.Headers.Add("X-Token", token);
                }

                try
                {
                    // ConfigureAwait(true) resumes on the captured context, so a caller on a UI
                    // thread continues there after the download.
                    response = await webclient.DownloadStringTaskAsync(uri).ConfigureAwait(true);
                }
                catch (WebException e)
                {
                    // WebException is logged at debug level and any other exception through
                    // Logger.Add(e); both return null, so callers must test for null rather than
                    // catch.
                    Logger.Add(LogentryType.Debug, $"ExecuteDeviceRequestAsync failed.{Environment.NewLine}" + "{0}", e.ToString());
                    return null;
                }
                catch (Exception e)
                {
                    Logger.Add(e);
                    return null;
                }
            }

            return response;
        }

        /// <summary>
        /// Only scheme, host, port and path of uri are kept, so its original query and fragment
        /// are dropped, and the parameters become the query.
        /// </summary>
        private static Uri WithQuery(Uri uri, IDictionary<string, string> parameters)
        {
            // Example: parameters {a: "1 2", b: "x"} give "?a=1%202&b=x", while a null dictionary
            // leaves the query empty and the URI without one.
            var query = string.Empty;
            if (parameters != null)
            {
                // Values are escaped with EscapeDataString but keys are inserted as given; an
                // empty non-null dictionary yields just "?".
                query = "?" + string.Join("&", parameters.Select(n => n.Key + "=" + Uri.EscapeDataString(n.Value)));
            }

            // UriBuilder's last argument accepts a string starting with "?" as the query, which is
            // why the prefix is added above.
            var uriBuilder = new UriBuilder(uri.Scheme, uri.Host, uri.Port, uri.AbsolutePath, query);
            return uriBuilder.Uri;
        }

        internal static byte[] CreatePOST(Uri url, byte[] payload, NetworkCredential credential)
        {
            // The body is start part, payload and closing parts; its length is measured before the
            // header is formatted so Content-Length matches exactly.
            var body = Encoding.UTF8.GetBytes(boundaryStart);
            var tail = Encoding.UTF8.GetBytes(boundaryEnd);
            var b = body.Concat(payload.Concat(tail)).ToArray();
            var length = b.Length;

            // Basic authorization is the Base64 of the ASCII bytes of "user:password", written
            // directly so the first request already carries it without a challenge round trip.
            var authorization = "Authorization: Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(credential.UserName + ":" + credential.Password));
            var headerWithTail = string.Format(CultureInfo.InvariantCulture, headerString + authorization + "\r\n\r\n",
                                               url, url.Host, length);

            // Header bytes come first and the multipart body follows with no separator, because
            // the header text already ends in the empty line.
            return Encoding.UTF8.GetBytes(headerWithTail).Concat(b).ToArray();
        }

        private static bool PingWait(IPAddress ip)
        {
            // A fixed 45000 ms pause before the first probe, during which the calling thread is
            // blocked while the device applies the image.
            Thread.Sleep(45000);
            // Each of the 90 probes is followed by a 500 ms sleep, so the sleeps alone add 45
            // seconds after the initial pause.
            var attempts = 90;
            var probeUrl = string.Format(CultureInfo.InvariantCulture, "http://{0}/", ip.ToString());

            using (var webclient = new TimeoutWebClient
                   {
                       CachePolicy = new RequestCachePolicy(RequestCacheLevel.BypassCache), Timeout = 500, Proxy = null
                   })
            {
                // Runs the loop 90 times, counting 89 down to 0; the counter value does not affect
                // any probe.
                foreach (var i in Enumerable.Range(0, attempts).Reverse())
                {
                    try
                    {
                        // Any reply that downloads without error counts as alive regardless of
                        // content; an error status or timeout throws, is logged, and the next
                        // attempt follows.
                        if (webclient.DownloadString(probeUrl) != null)
                        {
                            Logger.Add(LogentryType.Information, "{0} processed successfully", ip.ToString());
                            return true;
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Add(e);
                        continue;
                    }
                    finally
                    {
                        // finally also runs before return true, so a successful probe still waits
                        // 500 ms before the method returns.
                        Thread.Sleep(500);
                    }
                }
            }

            Logger.Add(LogentryType.Information, "{0} did not respond after flashing", ip.ToString());

            return false;
        }

        /// <summary>
        /// Structure for HTTP-Post-Files
        /// </summary>
        public class FileParameter
        {
            /// <summary>
            /// File-Content
            /// </summary>
            public byte[] File { get; set; }

            /// <summary>
            /// filename
            /// </summary>
            public string FileName { get; set; }

            /// <summary>
            /// Contenttype
            /// </summary>
            public string ContentType { get; set; }

            /// <summary>
            /// Initializes a new instance of the <see cref="FileParameter"/> class.
            /// </summary>
            /// <param name="file">File-Content</param>
            public FileParameter(byte[] file)
                : this(file, null)
            {
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="FileParameter"/> class.
            /// </summary>
            /// <param name="file">File-Content</param>
            /// <param name="filename">Filename</param>
            public FileParameter(byte[] file, string filename)
                : this(file, filename, null)
            {
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="FileParameter"/> class.
            /// </summary>
            /// <param name="file">File-Content</param>
            /// <param name="filename">Filename</param>
            /// <param name="contentType">Contenttype</param>
            public FileParameter(byte[] file, string filename, string contentType)
            {
                // FlashXT2 supplies only the bytes; GetMultipartFormData replaces a null FileName
                // with the part key and a null ContentType with application/octet-stream.
                File = file;
                FileName = filename;
                ContentType = contentType;
            }
        }

        /// <summary>
        /// Requests /action/tokenGet on the same scheme, host and port as uri; the original path
        /// and query are replaced. Returns false with token null on any non-matching reply or
        /// WebException.
        /// </summary>
        private static bool TryGetToken(Uri uri, NetworkCredential credential, out string token)
        {
            token = null;
            var uriBuilder = new UriBuilder(uri.Scheme, uri.Host, uri.Port, "/action/tokenGet");
            var postUri = uriBuilder.Uri;

            var request = WebRequest.CreateHttp(postUri);
            // Only Credentials are set here, so any authorization depends on the server issuing a
            // challenge, unlike PostForm which sends the header up front.
            request.Credentials = credential;

            try
            {
                var output = string.Empty;
                using (var response = (HttpWebResponse) request.GetResponse())
                {
                    using (var memoryStream = new MemoryStream())
                    {
                        // The null-conditional calls leave output empty when there is no response
                        // stream, which then fails the result check below.
                        response?.GetResponseStream()?.CopyTo(memoryStream);
                        memoryStream.Seek(0, SeekOrigin.Begin);
                        using (var reader = new StreamReader(memoryStream))
                        {
                            output = reader.ReadToEnd();
                        }
                    }

                    // The marker is matched with the exact spacing shown, before any spaces are
                    // removed; a reply without it returns false.
                    if (output.Contains("\"result\" : 1"))
                    {
                        // Spaces are removed first so the marker strings passed to Intermediate
                        // match whatever spacing the reply uses.
                        token = output.Replace(" ", "").Intermediate("message\":\"", "\"", true);
                        return true;
                    }
                }
            }
            catch (WebException we)
            {
                // Only WebException is caught; any other exception from the request propagates to
                // the calling flash or query method.
                Logger.Add(LogentryType.Information, we.ToString());
            }

            return false;
        }

        private static class PostFormData
        {
            private static readonly Encoding encoding = Encoding.UTF8;

            public static HttpWebResponse MultipartFormDataPost(string postUrl, string userAgent, Dictionary<string, object> postParameters, NetworkCredential credential = null, string referer = null, string token = null)
            {
                // The boundary is ten dashes plus the 32 hex digits of a new GUID, so each post
                // gets a boundary unlikely to occur inside firmware bytes; delimiter lines add a
                // further "--".
                string formDataBoundary = $"----------{Guid.NewGuid():N}";
                string contentType = "multipart/form-data; boundary=" + formDataBoundary;

                byte[] formData = GetMultipartFormData(postParameters, formDataBoundary);

                return PostForm(postUrl, userAgent, contentType, formData, credential, referer, token);
            }

            /// <summary>
            /// Builds the same body and content type as MultipartFormDataPost but returns them
            /// without sending anything.
            /// </summary>
            public static byte[] GetMultipartFormDataPost(Dictionary<string, object> postParameters, out string contentType)
            {
                var formDataBoundary = $"----------{Guid.NewGuid():N}";
                contentType = "multipart/form-data; boundary=" + formDataBoundary;
                return GetMultipartFormData(postParameters, formDataBoundary);
            }

            // Post a form
            private static HttpWebResponse PostForm(
                string postUrl,
                string userAgent,
                string contentType,
                byte[] formData,
                NetworkCredential credential = null,
                string referer = null,
                string token = null)
            {
                if (postUrl == null)
                {
                    throw new ArgumentNullException(nameof(postUrl));
                }

                // Accepts only absolute URIs whose request type is HttpWebRequest; a relative URI
                // or another scheme throws here before anything is sent.
                if (!Uri.TryCreate(postUrl, UriKind.Absolute, out var absoluteUri) || !(WebRequest.Create(absoluteUri) is HttpWebRequest request))
                {
                    throw new NullReferenceException("Request is not a http request.");
                }

                try
                {
                    // Add these, as we're doing a POST
                    request.Method = "POST";
                    request.ContentType = contentType;
                    request.AllowAutoRedirect = true;
                    // NoCacheNoStore keeps the upload and its reply out of any cache for this
                    // request.
                    request.CachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);

                    // We need to count how many bytes we're sending.
                    request.UserAgent = userAgent;
                    request.CookieContainer = new CookieContainer();
                    // ContentLength must be set before GetRequestStream, and the stream then
                    // accepts exactly formData.Length bytes.
                    request.ContentLength = formData.Length;

                    // KeepAlive false sends Connection: close, so the connection is not reused
                    // after the device replies.
                    request.KeepAlive = false;

                    request.Referer = referer;
                    if (credential != null)
                    {
                        request.Credentials = credential;
                        // PreAuthenticate together with the explicit Authorization header puts
                        // Basic credentials on the first request instead of waiting for a 401
                        // challenge.
                        request.PreAuthenticate = true;
                        request.AuthenticationLevel = System.Net.Security.AuthenticationLevel.MutualAuthRequested;
                        request.Headers.Add("Authorization", "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(credential.UserName + ":" + credential.Password)));
                        if (token != null)
                        {
                            // The token header is added only inside the credential branch, so a
                            // token without credentials is never sent.
                            request.Headers.Add("X-Token", token);
                        }
                    }

                    // Send the form data to the request.
                    using (var requestStream = request.GetRequestStream())
                    {
                        requestStream.Write(formData, 0, formData.Length);
                        requestStream.Flush();
                    }
                }
                catch (Exception e)
                {
                    Logger.Add(e);
                    // Setup and send failures are logged and wrapped; GetResponse below sits
                    // outside this try, so its WebException reaches FlashXT2 unwrapped.
                    throw new Exception("PostData failed.", e);
                }

                return request.GetResponse() as HttpWebResponse;
            }

            private static byte[] GetMultipartFormData(Dictionary<string, object> postParameters, string boundary)
            {
                using (var formDataStream = new MemoryStream())
                {
                    // Tracks whether a part has been written, so the separating CRLF goes before
                    // every part except the first.
                    bool needsCRLF = false;

                    foreach (var param in postParameters)
                    {
                        // Add a CRLF to allow multiple parameters to be added.
                        // Skip it on the first parameter, add it to subsequent parameters.
                        if (needsCRLF)
                        {
                            formDataStream.Write(encoding.GetBytes("\r\n"), 0, encoding.GetByteCount("\r\n"));
                        }

                        needsCRLF = true;

                        // File parts write their headers as text and then the raw bytes, so binary
                        // data is never passed through a string encoding.
                        if (param.Value is FileParameter fileToUpload)
                        {
                            // Add just the first part of this param, since we will write the file data directly to the Stream
                            string header =
                                $"--{boundary}\r\nContent-Disposition: form-data; name=\"{param.Key}\"; filename=\"{fileToUpload.FileName ?? param.Key}\"\r\nContent-Type: {fileToUpload.ContentType ?? "application/octet-stream"}\r\n\r\n";

                            formDataStream.Write(encoding.GetBytes(header), 0, encoding.GetByteCount(header));

                            // Write the file data directly to the Stream, rather than serializing it to a string.
                            formDataStream.Write(fileToUpload.File, 0, fileToUpload.File.Length);
                        }
                        else
                        {
                            // Non-file values are formatted with the invariant culture, so numbers
                            // and dates are written the same on every machine.
                            string postData = string.Format(CultureInfo.InvariantCulture, "--{0}\r\nContent-Disposition: form-data; name=\"{1}\"\r\n\r\n{2}", boundary, param.Key, param.Value);
                            formDataStream.Write(encoding.GetBytes(postData), 0, encoding.GetByteCount(postData));
                        }
                    }

                    // Add the end of the request.  Start with a newline
                    string footer = "\r\n--" + boundary + "--\r\n";
                    // The closing delimiter carries the trailing "--" and is preceded by a CRLF
                    // that ends the last part's content.
                    formDataStream.Write(encoding.GetBytes(footer), 0, encoding.GetByteCount(footer));

                    // Dump the Stream into a byte[]
                    return formDataStream.ToArray();
                }
            }
        }

        /// <summary>
        /// Falls back to Constants.NetworkCredential when credential is null; a WebException is
        /// logged and gives null, while other exceptions propagate to the caller.
        /// </summary>
        private static string DownloadString(Uri uri, NetworkCredential credential = null)
        {
            string response = null;
            using (var webClient = new TimeoutWebClient { Credentials = (credential ?? Constants.NetworkCredential), CachePolicy = cachePolicy, Timeout = 10000, Proxy = null })
            {
                try
                {
                    response = webClient.DownloadString(uri);
                }
                catch (WebException e)
                {
                    Logger.Add(LogentryType.Debug, $"DownloadString failed.{Environment.NewLine}" + "{0}", e.ToString());
                    return null;
                }
            }
            return response;
        }
    }
}
