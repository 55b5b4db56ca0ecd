// Stand-in for an XT device (a device is not rebuilt). On its own loopback address it answers the
// program's discovery (the format written at the top of XTRemote's Core/CalrinoSeeker.cs) and serves
// what Flasher asks over HTTP on port 80: the token, the firmware text, and the XT2 and XT1 firmware
// uploads, after which it is unreachable for a while, as if rebooting.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace XTRemote.Stubs.Device
{
    public sealed class DeviceStandIn : IDisposable
    {
        private static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");
        private readonly IPAddress address;
        private readonly string mac;
        private readonly string status;
        private readonly string authorization;
        private readonly int rebootMilliseconds;
        private readonly UdpClient discovery;
        private HttpListener http;
        private int disposed;

        public string Firmware { get; private set; }

        public string Token { get; } = Guid.NewGuid().ToString("N");

        public int Uploads { get; private set; }

        /// <param name="address">Its own loopback address, such as 127.0.0.2; HTTP is on port 80 there.</param>
        /// <param name="firmware">The firmware text, its name, a space and its version.</param>
        /// <param name="status">A DeviceStatus name, such as Ready.</param>
        public DeviceStandIn(IPAddress address, string mac, string firmware, string status, NetworkCredential credential, int discoveryPort, int rebootMilliseconds)
        {
            this.address = address;
            this.mac = mac;
            this.status = status;
            this.rebootMilliseconds = rebootMilliseconds;
            Firmware = firmware;
            authorization = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(credential.UserName + ":" + credential.Password));
            discovery = new UdpClient(new IPEndPoint(address, discoveryPort));
            // Both loops block, so each has a thread of its own rather than one of the pool's.
            new Thread(AnswerDiscovery) { IsBackground = true }.Start();
            StartHttp();
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref disposed, 1) == 0)
            {
                discovery.Close();
                http?.Close();
            }
        }

        /// <summary>
        /// Request: type byte 1, "CALRINO SEEK replyport". Answer: type byte 5,
        /// "CALRINO MAC status firmware", to the sender's address at the reply port.
        /// </summary>
        private void AnswerDiscovery()
        {
            try
            {
                while (true)
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    byte[] request = discovery.Receive(ref from);
                    string[] words = request.Length > 1 && request[0] == 1 ? Encoding.UTF8.GetString(request, 1, request.Length - 1).Split(' ') : new string[0];
                    if (words.Length == 3 && words[0] == "CALRINO" && words[1] == "SEEK" && int.TryParse(words[2], out int port))
                    {
                        byte[] answer = new byte[] { 5 }.Concat(Encoding.UTF8.GetBytes("CALRINO " + mac + " " + status + " " + Firmware)).ToArray();
                        discovery.Send(answer, answer.Length, new IPEndPoint(from.Address, port));
                    }
                }
            }
            catch (ObjectDisposedException) { }
            catch (SocketException) { }
        }

        private void StartHttp()
        {
            http = new HttpListener();
            http.Prefixes.Add("http://" + address + ":80/");
            http.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            HttpListener listener = http;
            try
            {
                while (listener.IsListening)
                    Handle(listener.GetContext());
            }
            catch (HttpListenerException) { }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            bool authorized = request.Headers["Authorization"] == authorization;
            string path = request.Url.AbsolutePath;
            if (request.HttpMethod == "GET" && path == "/")
                Reply(context, 200, "<html><body>" + mac + " " + Firmware + ", uploads: " + Uploads + "</body></html>");
            else if (!authorized)
            {
                context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"XT\"");
                Reply(context, 401, "Unauthorized");
            }
            else if (request.Headers["X-Token"] != null && request.Headers["X-Token"] != Token)
                Reply(context, 403, "Wrong token");
            else if (request.HttpMethod == "GET" && path == "/action/tokenGet")
                Reply(context, 200, "{\"result\" : 1, \"message\" : \"" + Token + "\"}");
            else if (request.HttpMethod == "GET" && path == "/action/firmwareGet")
                Reply(context, 200, "{\n\t\"xver\" : \"" + Firmware + "\",\n\t\"request\" : \"" + request.RawUrl + "\"\n}");
            else if (request.HttpMethod == "POST" && request.ContentType != null && request.ContentType.StartsWith("multipart/form-data; boundary="))
                Upload(context);
            else
                Reply(context, 404, "Not found");
        }

        /// <summary>
        /// The XT2 form (Flasher.PostFormData) has the fields "filename" and "file" and comes with
        /// the token; the XT1 form (Flasher.CreatePOST) has "file" (firmware.img) and "submit".
        /// </summary>
        private void Upload(HttpListenerContext context)
        {
            string boundary = "--" + context.Request.ContentType.Substring("multipart/form-data; boundary=".Length);
            string body;
            using (var memory = new MemoryStream())
            {
                context.Request.InputStream.CopyTo(memory);
                body = Latin1.GetString(memory.ToArray());
            }
            var parts = new Dictionary<string, (string Headers, string Content)>();
            foreach (string part in body.Split(new[] { boundary }, StringSplitOptions.None).Skip(1).TakeWhile(p => !p.StartsWith("--")))
            {
                int split = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                string headers = split < 0 ? part : part.Substring(0, split);
                string name = headers.Split(new[] { "name=\"" }, StringSplitOptions.None).ElementAtOrDefault(1)?.Split('"')[0];
                if (split >= 0 && name != null && part.EndsWith("\r\n"))
                    parts[name] = (headers, part.Substring(split + 4, part.Length - split - 6));
            }
            (string Headers, string Content) file = default;
            bool xt2 = parts.TryGetValue("filename", out var field) && field.Content == "filename" && context.Request.Headers["X-Token"] == Token &&
                parts.TryGetValue("file", out file) && file.Headers.Contains("filename=\"file\"") && file.Headers.Contains("Content-Type: application/octet-stream");
            bool xt1 = parts.TryGetValue("submit", out var submit) && submit.Content == "Update starten" &&
                parts.TryGetValue("file", out file) && file.Headers.Contains("filename=\"firmware.img\"");
            if (!xt1 && !xt2)
            {
                Reply(context, 400, "Bad upload");
                return;
            }
            Uploads++;
            // An image that starts with "XTFW " names its firmware text on that line.
            if (file.Content.StartsWith("XTFW ", StringComparison.Ordinal))
                Firmware = file.Content.Substring(5).Split('\n')[0].TrimEnd('\r');
            Reply(context, 200, xt1 ? "<html><body><a href=\"successReboot.htm\">Rebooting</a></body></html>" : "<html><body>Update started</body></html>");
            Reboot();
        }

        private void Reboot()
        {
            http.Close();
            Task.Delay(rebootMilliseconds).ContinueWith(t =>
            {
                if (Volatile.Read(ref disposed) == 0)
                    StartHttp();
            });
        }

        private static void Reply(HttpListenerContext context, int status, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            context.Response.StatusCode = status;
            context.Response.KeepAlive = false;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }

    public static class Program
    {
        /// <summary>
        /// Device.exe ADDRESS MAC "FIRMWARE" [STATUS] [USER:PASSWORD] [DISCOVERYPORT]; runs until it is
        /// stopped.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 3 || !IPAddress.TryParse(args[0], out IPAddress address))
            {
                Console.Error.WriteLine("usage: Device.exe ADDRESS MAC \"FIRMWARE\" [STATUS] [USER:PASSWORD] [DISCOVERYPORT]");
                return 2;
            }
            string[] credential = (args.Length > 4 ? args[4] : "admin:admin").Split(new[] { ':' }, 2);
            using (new DeviceStandIn(address, args[1], args[2], args.Length > 3 ? args[3] : "Ready", new NetworkCredential(credential[0], credential[1]),
                args.Length > 5 ? int.Parse(args[5]) : 28123, 3000))
            {
                Console.WriteLine("Device " + args[1] + " at " + address + ": " + args[2]);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
