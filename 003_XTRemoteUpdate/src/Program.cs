/*
 * Acts as the updater: when run with administrator rights, it treats its arguments as the path of
 * a new executable, waits up to ten seconds for XTRemote to exit, copies the file over the
 * installed one and restarts XTRemote. Paths and the elevation check come from UpdateHandler. The
 * exit code names the failed step: 1 missing file, 2 copy error, 3 still running. Without
 * elevation it does nothing and returns 0.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;

using static XTRemote.Update.UpdateHandler;


namespace XTRemote.Update
{
    class Program
    {
        private static int Main(string[] args)
        {
            int result = 0;
            AttachDebugger();


            if (IsElevated)
            {
                // The path arrives unquoted, so a path containing spaces is split across arguments
                // and rejoined here with single spaces.
                string file = string.Join(" ", args);
                if (!File.Exists(file))
                {
                    MessageBox.Show($"{file} does not exist.", "Update failed!");
                    result = 1;
                }
                else if (WaitForProcessToExit(TimeSpan.FromSeconds(10)))
                {
                    try
                    {
                        File.Copy(file, InstalledExecutablePath, overwrite: true);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message, "Update failed!");
                        result = 2;
                    }
                }
                else
                {
                    MessageBox.Show($"{ExecutableName} is still running.");
                    result = 3;
                }
                // XTRemote is restarted whatever the result, so after codes 1 and 2 the unchanged
                // installed version starts again.
                StartXTRemote();
            }

            return result;
        }

        [Conditional("DEBUG")]
        private static void AttachDebugger()
        {
        }

        /// <summary>
        /// Polls every 500 ms until no matching process remains or the deadline passes, which is
        /// about 20 checks for 10 s. A null or non-positive wait sets no deadline, so the loop
        /// stops after one more check.
        /// </summary>
        private static bool WaitForProcessToExit(TimeSpan? waitTime)
        {
            DateTime? waitUntil = default;
            if (waitTime.HasValue)
                if (waitTime.Value.TotalMilliseconds > 0)
                    waitUntil = DateTime.Now.Add(waitTime.Value);

            string processName = Path.GetFileNameWithoutExtension(ExecutableName);
            bool running = IsProcessOpen(processName);
            if (running)
            {
                do
                {
                    Thread.Sleep(500);
                    running = IsProcessOpen(processName);

                }
                while (running && waitUntil.HasValue && DateTime.Now < waitUntil.Value);
            }

            return !running;
        }

        private static bool IsProcessOpen(string processName)
        {
            if (processName == null)
            {
                throw new ArgumentNullException(nameof(processName));
            }
            if (string.IsNullOrEmpty(processName))
            {
                throw new ArgumentException("The Processname is empty.", nameof(processName));
            }

            // Matches any process whose name ends with the given name, so "XTRemote" also matches
            // "MyXTRemote".
            return Process.GetProcesses().FirstOrDefault(p => p.ProcessName.EndsWith(processName)) != null;
        }

        private static void StartXTRemote()
        {
            Process.Start(new ProcessStartInfo(InstalledExecutablePath)
            {
                WorkingDirectory = InstallationPath,
                UseShellExecute = true
            });
        }
    }
}
