using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using XTRemote.Core;
using XTRemote.Model;
using Xunit;

namespace XTRemote.Tests
{
    public class ModelTests
    {
        private static MAC Mac(string text) => MAC.TryParse(text, out MAC mac) ? mac : throw new FormatException(text);

        [Fact]
        public void FirmwareImagesLoadAndCompareByVersionAndBytes()
        {
            string file = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(file, new byte[] { 1, 2, 3 });
                // A version as text with data from a file equals a parsed version with the same
                // bytes.
                var fromFile = new DeviceFirmware("0.12.3.beta", file);
                var fromBytes = new DeviceFirmware(DeviceFirmwareVersion.Parse("0.12.3.beta"), new byte[] { 1, 2, 3 });
                Assert.True(fromFile == fromBytes);
                // Equal images also hash equal, so a set keeps one.
                Assert.Single(new HashSet<DeviceFirmware> { fromFile, fromBytes });
                // One differing byte or a differing version is enough to make two images unequal.
                Assert.False(fromFile == new DeviceFirmware("0.12.3.beta", new byte[] { 1, 2, 4 }));
                Assert.False(fromFile == new DeviceFirmware("0.12.4.beta", new byte[] { 1, 2, 3 }));
                var clone = (DeviceFirmware)fromFile.Clone();
                // Clone copies the byte array and the version object, not just the references.
                Assert.True(clone == fromFile && !ReferenceEquals(clone.Data, fromFile.Data) && !ReferenceEquals(clone.Version, fromFile.Version));
                Assert.True(DeviceFirmware.Empty.IsEmpty && DeviceFirmware.Empty.Version.IsEmpty);

                var sensor = new SensorFirmware("S1.0", file);
                Assert.True(sensor == new SensorFirmware("S1.0", new byte[] { 1, 2, 3 }));
                Assert.Single(new HashSet<SensorFirmware> { sensor, new SensorFirmware("S1.0", new byte[] { 1, 2, 3 }) });
                Assert.False(sensor == new SensorFirmware("S1.1", new byte[] { 1, 2, 3 }));
                var sensorClone = (SensorFirmware)sensor.Clone();
                Assert.True(sensorClone == sensor && !ReferenceEquals(sensorClone.Data, sensor.Data));
                Assert.True(SensorFirmware.Empty.IsEmpty);
                // A missing file throws at construction.
                Assert.Throws<FileNotFoundException>(() => new SensorFirmware("S1.0", file + ".missing"));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void ConnectionListAddsUpdatesAndRefuses()
        {
            var list = new ConnectionList();
            var changes = new List<string>();
            ((INotifyCollectionChanged)list).CollectionChanged += (s, e) => changes.Add(e.Action.ToString());
            ((INotifyPropertyChanged)list).PropertyChanged += (s, e) => changes.Add(e.PropertyName);
            var first = new Connection("one", "00-11-22-33-44-01", "u", "p", "x");
            list.Add(first);
            // Count and Item[] are raised before the collection Add.
            Assert.Equal(new[] { "Count", "Item[]", "Add" }, changes);
            // Adding a connection whose MAC is already stored updates that entry. It keeps its
            // name and object and takes the new login and passwords.
            list.Add(new Connection("renamed", "00:11:22:33:44:01", "u2", "p2", "x2"));
            IConnection stored = list.Single();
            Assert.Same(first, stored);
            Assert.Equal(("one", "u2", "p2", "x2"), (stored.Name, stored.Username, stored.Password, stored.XmppPassword));
            first.IsConnecting = true;
            // A connection that is connecting may not be updated this way.
            Assert.ThrowsAny<Exception>(() => list.Add(new Connection("one", "00-11-22-33-44-01", "u3", "p3", "x3")));
            first.IsConnecting = false;

            list.Add("two", Mac("00-11-22-33-44-02"), "u", "p", "x");
            // Unlike adding a Connection, this overload refuses a MAC already stored.
            Assert.Throws<ArgumentException>(() => list.Add("two", Mac("00-11-22-33-44-02"), "u", "p", "x"));
            Assert.Throws<ArgumentNullException>(() => list.Add("three", Mac("00-11-22-33-44-03"), null, "p", "x"));
            Assert.Throws<ArgumentException>(() => list.Add(new Connection("bad", "not a mac", "u", "p", "x")));
            // The empty MAC is refused by Add, Contains and Remove alike.
            Assert.Throws<ArgumentException>(() => list.Add("bad", MAC.Empty, "u", "p", "x"));
            Assert.Throws<ArgumentException>(() => list.Contains(MAC.Empty));
            Assert.Throws<ArgumentException>(() => list.Remove(MAC.Empty));

            ConnectionList.Wrapper[] saved = ConnectionList.Wrapper.FromConnectionList(list);
            var restored = new ConnectionList();
            // An entry whose MAC does not parse is skipped without an error. The rest comes back
            // equal to the list.
            restored.AddRange(saved.Concat(new[] { new ConnectionList.Wrapper { name = "bad", mac = "zz" } }).ToArray());
            Assert.Equal(list.Select(c => (c.Name, c.MAC, c.Username, c.Password, c.XmppPassword)), restored.Select(c => (c.Name, c.MAC, c.Username, c.Password, c.XmppPassword)));

            Assert.True(list.Contains(Mac("00-11-22-33-44-02")));
            Assert.True(list.Remove(Mac("00-11-22-33-44-02")));
            Assert.False(list.Contains(Mac("00-11-22-33-44-02")));
            // Remove gives false when the MAC is absent.
            Assert.False(list.Remove(Mac("00-11-22-33-44-02")));
        }

        [Fact]
        public void ConnectionRaisesPropertyChangedOnlyForChanges()
        {
            var connection = new Connection("one", "00-11-22-33-44-01", "u", "p", "x");
            var names = new List<string>();
            connection.PropertyChanged += (s, e) => names.Add(e.PropertyName);
            connection.Name = "two";
            connection.Username = "u2";
            connection.Password = "p2";
            connection.XmppPassword = "x2";
            connection.IsConnecting = true;
            // Setting the same values again raises nothing, so each name appears once.
            connection.Name = "two";
            connection.Username = "u2";
            connection.Password = "p2";
            connection.XmppPassword = "x2";
            connection.IsConnecting = true;
            Assert.Equal(new[] { "Name", "Username", "Password", "XmppPassword", "IsConnecting" }, names);
        }

        [Fact]
        public void CredentialsAreFoundByMacAndRoundTrip()
        {
            var credentials = new CredentialsCollection();
            credentials.Add(Mac("00-11-22-33-44-01"), new NetworkCredential("u", "p"));
            // An unknown MAC gives null, not an exception.
            Assert.Null(credentials[Mac("00-11-22-33-44-02")]);
            CredentialsCollection.Wrapper[] saved = CredentialsCollection.Wrapper.FromCredentialsCollection(credentials);
            var restored = new CredentialsCollection();
            // The entry with the unparsable MAC is skipped, and the stored MAC prints with colons.
            restored.AddRange(saved.Concat(new[] { new CredentialsCollection.Wrapper { mac = "bad", username = "x", password = "y" } }).ToArray());
            Assert.Equal("00:11:22:33:44:01 u p", string.Join(";", restored.Select(p => p.Key + " " + p.Value.UserName + " " + p.Value.Password)));
        }
    }
}
