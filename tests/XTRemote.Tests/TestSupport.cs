using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Threading;
using Xunit;

// The tests share fixed ports (the local web servers, discovery, the stand-ins), so they run one
// at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace XTRemote.Tests
{
    internal static class TestSupport
    {
        internal static readonly string RepositoryRoot = FindRoot();

        /// <summary>
        /// Polls the condition until it holds or the time runs out; returns what it last gave.
        /// </summary>
        internal static bool WaitUntil(Func<bool> condition, int milliseconds = 10000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds)
                    return condition();
                Thread.Sleep(20);
            }
            return true;
        }

        internal static bool IsListening(int port)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    client.Connect("127.0.0.1", port);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        private static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (dir != null && !File.Exists(Path.Combine(dir, "XTRemote.sln")))
                dir = Path.GetDirectoryName(dir);
            return dir ?? throw new DirectoryNotFoundException("XTRemote.sln not found");
        }
    }

    /// <summary>
    /// The content server's stand-in: stubs/content served by Python's plain static HTTP server on
    /// 127.0.0.1.
    /// </summary>
    public sealed class ContentServer : IDisposable
    {
        internal const int Port = 18081;
        private readonly Process process;

        public ContentServer()
        {
            process = Process.Start(new ProcessStartInfo("python3", "-m http.server --bind 127.0.0.1 --directory stubs/content " + Port)
            {
                WorkingDirectory = TestSupport.RepositoryRoot,
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
            });
            process.OutputDataReceived += (s, e) => { };
            process.ErrorDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            Assert.True(TestSupport.WaitUntil(() => TestSupport.IsListening(Port)), "the content server did not start");
            XTRemote.Properties.Settings.Default["ContentUrl"] = "http://127.0.0.1:" + Port + "/{0}/";
        }

        public void Dispose()
        {
            if (!process.HasExited)
                process.Kill();
            process.Dispose();
        }
    }

    /// <summary>
    /// A thread running a Dispatcher, as the program's main thread does. Mono's Dispatcher runs
    /// what BeginInvoke queues and its timers; work is handed to it that way.
    /// </summary>
    public sealed class DispatcherThread : IDisposable
    {
        private readonly Thread thread;

        public Dispatcher Dispatcher { get; private set; }

        public DispatcherThread()
        {
            using (var ready = new ManualResetEventSlim())
            {
                thread = new Thread(() => { Dispatcher = Dispatcher.CurrentDispatcher; ready.Set(); Dispatcher.Run(); }) { IsBackground = true };
                thread.Start();
                ready.Wait();
            }
        }

        /// <summary>
        /// Runs the function on the dispatcher's thread and returns its result.
        /// </summary>
        public T Run<T>(Func<T> function)
        {
            T result = default;
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    try { result = function(); }
                    catch (Exception e) { error = e; }
                    done.Set();
                }));
                Assert.True(done.Wait(10000), "the dispatcher did not run the call");
            }
            if (error != null)
                throw new InvalidOperationException(error.Message, error);
            return result;
        }

        public void Dispose()
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(Dispatcher.InvokeShutdown));
            thread.Join(5000);
        }
    }
}
