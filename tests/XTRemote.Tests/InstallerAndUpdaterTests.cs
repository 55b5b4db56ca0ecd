using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;
using XTRemote.Update;
using Xunit;

namespace XTRemote.Tests
{
    /// <summary>
    /// The installer action as the example host runs it (Mono keeps a registry of its own), and the
    /// updater's UpdateHandler with the files beside the built updater.
    /// </summary>
    public class InstallerAndUpdaterTests
    {
        /// <summary>
        /// The installer action assembly is expected beside the test assembly.
        /// </summary>
        private static readonly string Actions = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InstallerActions.dll");
        /// <summary>
        /// The data folder that uninstall removes, under the common application data folder.
        /// </summary>
        private static readonly string DataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "XTRemote");

        /// <summary>
        /// Gives null when the key is absent.
        /// </summary>
        private static string Command() => (string)Registry.ClassesRoot.OpenSubKey(@"XTRemote\shell\open\command")?.GetValue(string.Empty);

        [Fact]
        public void CommitRegistersTheLinkSchemeOnlyWithATargetFolder()
        {
            // An uninstall run first clears what earlier runs left. A commit without /targetdir
            // must then leave no key.
            InstallerHost.Program.Run(Actions, new string[0], true);
            InstallerHost.Program.Run(Actions, new string[0], false);
            Assert.Null(Registry.ClassesRoot.OpenSubKey("XTRemote"));

            string target = Path.Combine(Path.GetTempPath(), "XTRemote Test");
            InstallerHost.Program.Run(Actions, new[] { "/targetdir=" + target }, false);
            using (RegistryKey key = Registry.ClassesRoot.OpenSubKey("XTRemote"))
                Assert.Equal(string.Empty, key.GetValue("URL Protocol"));
            // The program path is quoted because the target holds a space, and the link is passed
            // as "%1".
            Assert.Equal("\"" + Path.Combine(target, "XTRemote.exe") + "\" \"%1\"", Command());
        }

        [Fact]
        public void UninstallRemovesTheKeyAndTheDataFolderAndToleratesTheirAbsence()
        {
            InstallerHost.Program.Run(Actions, new[] { "/targetdir=/opt/XTRemote" }, false);
            Directory.CreateDirectory(DataFolder);
            File.WriteAllText(Path.Combine(DataFolder, "connections.bin"), "x");
            InstallerHost.Program.Run(Actions, new string[0], true);
            Assert.Null(Registry.ClassesRoot.OpenSubKey("XTRemote"));
            Assert.False(Directory.Exists(DataFolder));
            // A second uninstall, with key and folder already gone, must not throw.
            InstallerHost.Program.Run(Actions, new string[0], true);
        }

        [Fact]
        public void LocalUpdateFilesAreComparedWithTheInstalledProgram()
        {
            string same = Path.GetTempFileName(), other = Path.GetTempFileName();
            try
            {
                File.Copy(Path.Combine(UpdateHandler.InstallationPath, "XTRemote.exe"), same, true);
                File.WriteAllBytes(other, new byte[] { 1, 2, 3 });
                // A copy of the installed program is equal, and the out name is the local path as
                // given.
                Assert.True(UpdateHandler.AreExecutablesEqual(same, out string name));
                Assert.Equal(same, name);
                Assert.False(UpdateHandler.AreExecutablesEqual(other, out _));
                // A path that does not exist counts as equal: there is nothing to update with.
                Assert.True(UpdateHandler.AreExecutablesEqual(same + ".missing", out _));
                Assert.Throws<ArgumentNullException>(() => UpdateHandler.StartUpdate(null));
            }
            finally
            {
                File.Delete(same);
                File.Delete(other);
            }
        }

        /// <summary>
        /// Answers one GET at a time, over TLS when the client starts a handshake and in plain HTTP
        /// otherwise: /same.exe gives the installed program, /other.exe one byte, anything else 404.
        /// </summary>
        private static void Serve(TcpListener listener, X509Certificate2 certificate, byte[] installed)
        {
            // The loop ends when listener.Stop makes Accept throw.
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                using (client)
                {
                    try
                    {
                        Stream stream = client.GetStream();
                        var first = new byte[1];
                        // Peek leaves the byte in the socket, so the TLS handshake or the request
                        // line is still read whole. 0x16 is the TLS handshake record type.
                        client.Client.Receive(first, SocketFlags.Peek);
                        if (first[0] == 0x16)
                        {
                            var tls = new SslStream(stream);
                            tls.AuthenticateAsServer(certificate);
                            stream = tls;
                        }
                        var reader = new StreamReader(stream, Encoding.ASCII);
                        // Only the request target is used. The headers are read up to the blank
                        // line before answering.
                        string path = reader.ReadLine().Split(' ')[1];
                        while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                        byte[] body = path == "/same.exe" ? installed : path == "/other.exe" ? new byte[] { 9 } : new byte[0];
                        // Content-Length and Connection: close let the client know where the body
                        // ends.
                        byte[] head = Encoding.ASCII.GetBytes((body.Length == 0 ? "HTTP/1.1 404 Not Found" : "HTTP/1.1 200 OK") + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                        stream.Write(head, 0, head.Length);
                        stream.Write(body, 0, body.Length);
                        stream.Flush();
                    }
                    catch (Exception) { }
                }
            }
        }

        /// <summary>
        /// A certificate of its own for the test server, made with openssl in a form Mono reads.
        /// </summary>
        private static X509Certificate2 MakeCertificate()
        {
            string dir = Path.Combine(Path.GetTempPath(), "xtremote-tls");
            Directory.CreateDirectory(dir);
            foreach (string arguments in new[]
            {
                "req -x509 -newkey rsa:2048 -nodes -keyout key.pem -out cert.pem -days 1 -subj /CN=127.0.0.1",
                "pkcs12 -export -out cert.pfx -inkey key.pem -in cert.pem -passout pass:test -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1",
            })
                using (Process openssl = Process.Start(new ProcessStartInfo("openssl", arguments) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardError = true }))
                {
                    // Standard error is read before WaitForExit so openssl cannot block on a full
                    // pipe.
                    openssl.StandardError.ReadToEnd();
                    openssl.WaitForExit();
                }
            // The password matches -passout above.
            return new X509Certificate2(Path.Combine(dir, "cert.pfx"), "test");
        }

        [Fact]
        public void UpdatesAreDownloadedOverHttpsOnlyAndCompared()
        {
            byte[] installed = File.ReadAllBytes(Path.Combine(UpdateHandler.InstallationPath, "XTRemote.exe"));
            X509Certificate2 certificate = MakeCertificate();
            // A fixed port: the test fails if something else holds 18090.
            var listener = new TcpListener(IPAddress.Loopback, 18090);
            listener.Start();
            // The server runs in the background until listener.Stop in the finally block.
            Task.Run(() => Serve(listener, certificate, installed));
            // The test trusts its own server's certificate.
            ServicePointManager.ServerCertificateValidationCallback = (s, c, chain, errors) => c.GetCertHashString() == certificate.GetCertHashString();
            try
            {
                Assert.True(UpdateHandler.AreExecutablesEqual("https://127.0.0.1:18090/same.exe", out string downloaded));
                // The out value names a downloaded file holding the same bytes as the installed
                // program.
                Assert.Equal(installed, File.ReadAllBytes(downloaded));
                Assert.False(UpdateHandler.AreExecutablesEqual("https://127.0.0.1:18090/other.exe", out string different));
                // A failed download gives no file, which counts as equal.
                Assert.True(UpdateHandler.AreExecutablesEqual("https://127.0.0.1:18090/missing.exe", out string missing));
                Assert.Null(missing);
                // Plain HTTP is not downloaded.
                Assert.True(UpdateHandler.AreExecutablesEqual("http://127.0.0.1:18090/other.exe", out string plain));
                // File.Exists gives false for null as well, so this holds whether or not a name
                // came back.
                Assert.False(File.Exists(plain));
                // Downloaded files are left in place by the comparison, so the test deletes them.
                File.Delete(downloaded);
                File.Delete(different);
            }
            finally
            {
                ServicePointManager.ServerCertificateValidationCallback = null;
                listener.Stop();
            }
        }
    }
}
