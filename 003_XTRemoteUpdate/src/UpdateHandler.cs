/*
 * Serves both sides of an update. The main application calls AreExecutablesEqual to fetch or
 * locate a candidate executable and compare its MD5 hash with the installed one, then calls
 * StartUpdate to launch the updater elevated with the candidate's path. The updater uses
 * IsElevated and the paths to do the copy. All paths are fixed once in the static constructor from
 * the executing assembly's location.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;

namespace XTRemote.Update
{
    public static class UpdateHandler
    {
        private const int BufferSize = 8192;

        public static string InstallationPath { get; }
        public static string UpdaterExecutablePath { get; }
        internal static string InstalledExecutablePath { get; }

        internal static string ExecutableName => "XTRemote.exe";

        internal static bool IsElevated
        {
            get
            {
                var identity = WindowsIdentity.GetCurrent();
                var principal = new WindowsPrincipal(identity);

                return principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
        }

        static UpdateHandler()
        {
            // Falls back to the current directory when GetDirectoryName yields null, as it does
            // for a root path.
            InstallationPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? Environment.CurrentDirectory;
            InstalledExecutablePath = Path.Combine(InstallationPath, ExecutableName);
            // Changing the extension makes this point at the .exe beside the assembly even when
            // the assembly file is a .dll.
            UpdaterExecutablePath = Path.ChangeExtension(Assembly.GetExecutingAssembly().Location, ".exe");
        }

        /// <summary>
        /// Returns false only when both files exist and their hashes differ. A failed download, a
        /// missing file or a hashing error all yield true. The out value is the downloaded
        /// temporary file, the given path, or null after a failed download.
        /// </summary>
        public static bool AreExecutablesEqual(string updateUrl, out string updatedExecutablePath)
        {
            if (updateUrl == null)
                throw new ArgumentNullException(nameof(updateUrl));

            if (Uri.TryCreate(updateUrl, UriKind.Absolute, out Uri uri))
            {
                // Only HTTPS is downloaded, so the file that is installed with administrator rights
                // comes unaltered from the server its certificate names. Any other address is taken
                // as a local path, which a plain http:// address never is.
                if (uri.Scheme == Uri.UriSchemeHttps)
                {
                    updatedExecutablePath = DownloadFile(uri);
                }
                else
                {
                    updatedExecutablePath = updateUrl;
                }
            }
            else
            {
                updatedExecutablePath = updateUrl;
            }

            if (File.Exists(updatedExecutablePath))
            {
                try
                {
                    // If the installed executable is missing, ComputeHash throws, the catch logs
                    // it, and the method reports the files as equal.
                    var updatedHash = ComputeHash(new FileInfo(updatedExecutablePath));
                    var installedHash = ComputeHash(new FileInfo(InstalledExecutablePath));

                    // Sequence equal to compare arrays
                    return Enumerable.SequenceEqual(updatedHash, installedHash);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                }
            }

            return true;
        }

        public static bool StartUpdate(string updatePath)
        {
            if (updatePath == null)
                throw new ArgumentNullException(nameof(updatePath));

            // The path goes in as the raw argument string, which Program.Main rejoins from its
            // split arguments.
            var startInfo = new ProcessStartInfo(UpdaterExecutablePath)
            {
                WorkingDirectory = InstallationPath,
                Arguments = updatePath,
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                Verb = "RUNAS" // starts the updater with Administrator rights
            };

            Process process = null;
            try
            {
                // RUNAS shows an elevation prompt; declining it makes Process.Start throw, which
                // becomes false. True means only that the updater started.
                process = Process.Start(startInfo);
                return process != null;
            }
            catch
            {
                return false;
            }
            finally
            {
                // Disposing frees only the handle; the updater keeps running.
                process?.Dispose();
            }
        }

        internal static string DownloadFile(Uri uri, string requestedFilename = null)
        {
            // GetTempFileName creates an empty file, which the stream below then opens and fills.
            var newFilename = requestedFilename ?? Path.GetTempFileName();

            try
            {
                // Clearing the proxy and credentials sends the request directly and
                // unauthenticated.
                using (WebClient webClient = new WebClient()
                {
                    Proxy = null,
                    Credentials = null,
                    UseDefaultCredentials = false
                })
                {
                    using (FileStream file = new FileStream(newFilename, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None, BufferSize))
                    {
                        // downloads the file into memory then flush it to stream because when opening a webstream it is unseekable
                        var fileData = webClient.DownloadData(uri);
                        file.Write(fileData, 0, fileData.Length);
                        file.Flush();
                        file.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                // Any download or write failure returns null, which File.Exists in the caller
                // treats as a missing file.
                return null;
            }


            return newFilename;
        }

        /// <summary>
        /// Reads the file sequentially in 8192-byte buffers; a missing file raises an
        /// ArgumentException wrapping a FileNotFoundException.
        /// </summary>
        private static byte[] ComputeHash(FileInfo fileInfo)
        {
            if (fileInfo == null)
                throw new ArgumentNullException(nameof(fileInfo));

            string filePath = fileInfo.FullName;

            if (!fileInfo.Exists)
                throw new ArgumentException("File not found.", nameof(fileInfo), new FileNotFoundException($"{filePath} not found.", filePath));


            using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, FileOptions.SequentialScan))
            {
                using (BufferedStream bufferedStream = new BufferedStream(stream, BufferSize))
                {
                    using (MD5 md5 = MD5.Create())
                    {
                        return md5.ComputeHash(bufferedStream);
                    }
                }
            }
        }
    }
}
