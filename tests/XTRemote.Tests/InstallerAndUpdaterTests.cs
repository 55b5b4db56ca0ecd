using System;
using System.IO;
using System.Net;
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
        private static readonly string Actions = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InstallerActions.dll");
        private static readonly string DataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "XTRemote");

        private static string Command() => (string)Registry.ClassesRoot.OpenSubKey(@"XTRemote\shell\open\command")?.GetValue(string.Empty);

        [Fact]
        public void CommitRegistersTheLinkSchemeOnlyWithATargetFolder()
        {
            InstallerHost.Program.Run(Actions, new string[0], true);
            InstallerHost.Program.Run(Actions, new string[0], false);
            Assert.Null(Registry.ClassesRoot.OpenSubKey("XTRemote"));

            string target = Path.Combine(Path.GetTempPath(), "XTRemote Test");
            InstallerHost.Program.Run(Actions, new[] { "/targetdir=" + target }, false);
            using (RegistryKey key = Registry.ClassesRoot.OpenSubKey("XTRemote"))
                Assert.Equal(string.Empty, key.GetValue("URL Protocol"));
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

        [Fact]
        public void UpdatesAreDownloadedOverHttpAndCompared()
        {
            byte[] installed = File.ReadAllBytes(Path.Combine(UpdateHandler.InstallationPath, "XTRemote.exe"));
            using (var server = new HttpListener())
            {
                server.Prefixes.Add("http://127.0.0.1:18090/");
                server.Start();
                Task.Run(() =>
                {
                    while (server.IsListening)
                    {
                        HttpListenerContext context;
                        try { context = server.GetContext(); }
                        catch (Exception) { return; }
                        byte[] body = context.Request.Url.AbsolutePath == "/same.exe" ? installed : context.Request.Url.AbsolutePath == "/other.exe" ? new byte[] { 9 } : null;
                        context.Response.StatusCode = body == null ? 404 : 200;
                        if (body != null)
                            context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                });
                Assert.True(UpdateHandler.AreExecutablesEqual("http://127.0.0.1:18090/same.exe", out string downloaded));
                Assert.Equal(installed, File.ReadAllBytes(downloaded));
                Assert.False(UpdateHandler.AreExecutablesEqual("http://127.0.0.1:18090/other.exe", out string different));
                // A failed download gives no file, which counts as equal.
                Assert.True(UpdateHandler.AreExecutablesEqual("http://127.0.0.1:18090/missing.exe", out string missing));
                Assert.Null(missing);
                File.Delete(downloaded);
                File.Delete(different);
            }
        }
    }
}
