using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using XTRemote.Log;
using Xunit;

namespace XTRemote.Tests
{
    public class LogTests
    {
        private static string TempFile() => Path.Combine(Path.GetTempPath(), "xtremote-log-" + Guid.NewGuid().ToString("N"));

        [Fact]
        public void EntriesKeepTheirTypesAndTheFilterKeepsThoseAtOrAboveIt()
        {
            // Logger is static and shared by every test, so each test clears it first.
            Logger.Clear();
            Logger.Add("information {0}", 1);
            Logger.Debug("debug");
            // An exception is logged with the Error type and its message.
            Logger.Add(new InvalidOperationException("boom"));
            Assert.Equal(new[] { LogentryType.Information, LogentryType.Debug, LogentryType.Error }, Logger.Entries.Select(e => e.Type).ToArray());
            Assert.Equal("information 1", Logger.Entries[0].Message);
            Assert.Contains("boom", Logger.Entries[2].Message);
            // The filter left by earlier runs (Warning, reset at the end) passes only Error. The
            // order is Debug, Information, Warning, Error.
            Assert.Equal(new[] { LogentryType.Error }, Logger.Entries.Filtered.Select(e => e.Type).ToArray());
            Logger.Filter = LogentryType.Information;
            Assert.Equal(new[] { LogentryType.Information, LogentryType.Error }, Logger.Entries.Filtered.Select(e => e.Type).ToArray());
            // Restores Warning, the filter the other tests expect.
            Logger.Filter = LogentryType.Warning;
        }

        [Fact]
        public void EachNewEntryIsAnnouncedOnce()
        {
            string text = "announced " + Guid.NewGuid();
            int count = 0;
            // Counts only this unique text, so entries from other tests do not count.
            LogentryEventHandler handler = e => { if (e.Message == text) Interlocked.Increment(ref count); };
            Logger.NewLogentry += handler;
            try
            {
                Logger.Add(LogentryType.Error, text);
                Assert.True(TestSupport.WaitUntil(() => count > 0, 2000));
                // The extra wait gives a second announcement time to arrive.
                Thread.Sleep(300);
                Assert.Equal(1, count);
            }
            finally
            {
                Logger.NewLogentry -= handler;
            }
        }

        [Theory]
        [InlineData(LogfileFormat.Text)]
        [InlineData(LogfileFormat.Xml)]
        [InlineData(LogfileFormat.Binary)]
        public void SaveThenLoadRoundTripsAndAppendAdds(LogfileFormat format)
        {
            string file = TempFile();
            try
            {
                Logger.Clear();
                Logger.Add(LogentryType.Warning, "first");
                Logger.Add(LogentryType.Error, "second");
                var saved = Logger.Entries.Select(e => (e.Type, e.Message)).ToArray();
                Assert.True(Logger.Save(file, format, true));
                // Saving with false appends to the file, so loading gives every entry twice.
                Assert.True(Logger.Save(file, format, false));
                Logger.Clear();
                Assert.True(Logger.Load(file, format));
                Assert.Equal(saved.Concat(saved), Logger.Entries.Select(e => (e.Type, e.Message)));
            }
            finally
            {
                File.Delete(file);
                Logger.Clear();
            }
        }

        [Fact]
        public void LoadRefusesAMissingFileAndForeignBinaryTypes()
        {
            string file = TempFile();
            // A missing file throws rather than giving false.
            Assert.Throws<FileNotFoundException>(() => Logger.Load(file, LogfileFormat.Binary));
            try
            {
                using (FileStream stream = File.Create(file))
                    new BinaryFormatter().Serialize(stream, new[] { new Version(1, 2) });
                // A binary file holding other types gives false instead of loading.
                Assert.False(Logger.Load(file, LogfileFormat.Binary));
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
