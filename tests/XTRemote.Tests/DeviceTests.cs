using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Text;
using XTRemote.Core;
using XTRemote.Model;
using XTRemote.Stubs.Device;
using Xunit;

namespace XTRemote.Tests
{
    /// <summary>
    /// Devices on the local network, through the device stand-in, each on a loopback address of
    /// its own with HTTP on port 80.
    /// </summary>
    public class DeviceTests
    {
        /// <summary>
        /// The login the devices in these tests accept. The refused-login cases rely on "wrong"
        /// differing from it.
        /// </summary>
        private static readonly NetworkCredential Factory = new NetworkCredential("admin", "admin");

        /// <summary>
        /// Each device gets a loopback address of its own, so several can answer on the same port
        /// at once.
        /// </summary>
        private static DeviceStandIn StartDevice(string address, string mac, string firmware, string status = "Ready") =>
            new DeviceStandIn(IPAddress.Parse(address), mac, firmware, status, Factory, Properties.Settings.Default.DiscoveryPort, 1000);

        /// <summary>
        /// Throws rather than returning MAC.Empty, so a mistyped address fails the test at once.
        /// </summary>
        private static MAC Mac(string text) => MAC.TryParse(text, out MAC mac) ? mac : throw new FormatException(text);

        /// <summary>
        /// Builds a model from a discovery answer without asking the network. Status starts as
        /// Unknown, so only Update can set it.
        /// </summary>
        private static DeviceModel Model(string mac, string address = "127.0.0.9", string name = "HPGW-MAX1", string version = "0.1.0") =>
            new DeviceModel(new CalrinoSeeker.DeviceResponse(Mac(mac), IPAddress.Parse(address), name, DeviceFirmwareVersion.Parse(version), DeviceStatus.Unknown));

        [Fact]
        public void DiscoveryFindsRefreshesAgesAndRemovesDevices()
        {
            // Discovery asks only these two addresses. The settings object is shared by the whole
            // test process.
            Properties.Settings.Default["DiscoveryAddress"] = "127.0.0.2 127.0.0.3";
            var removed = new List<DeviceModel>();
            var added = new List<string>();
            using (var thread = new DispatcherThread())
            using (DeviceStandIn first = StartDevice("127.0.0.2", "00:11:22:33:44:66", "HPGW-MAX1 0.12.3.beta"))
            {
                DeviceStandIn second = StartDevice("127.0.0.3", "00-11-22-33-44-77", "HPGW-MAX 1.4.0", "Busy");
                // The list is built, hooked and resumed on its dispatcher thread, so the handler
                // sees every change from the first answer on.
                AutomaticDeviceList list = thread.Run(() =>
                {
                    // With a 300 ms interval and a 900 ms MaxAge, a silent device is dropped after
                    // 900 / 300 = 3 ticks.
                    var l = new AutomaticDeviceList(thread.Dispatcher, TimeSpan.FromMilliseconds(300)) { MaxAge = TimeSpan.FromMilliseconds(900) };
                    ((INotifyCollectionChanged)l).CollectionChanged += (s, e) =>
                    {
                        // Changes arrive on the dispatcher thread while the test thread reads,
                        // hence the locks. OldItems or NewItems is null for actions that carry
                        // none.
                        lock (removed) removed.AddRange(e.OldItems?.Cast<DeviceModel>() ?? new DeviceModel[0]);
                        lock (added) added.AddRange(e.NewItems?.Cast<DeviceModel>().Select(d => d.MAC + " " + d.Status) ?? new string[0]);
                    };
                    l.Resume();
                    return l;
                });
                Assert.True(TestSupport.WaitUntil(() => list.Count == 2), "not both found");
                // The second device was started with dashes and is found with colons; the key is
                // the MAC value, not its text.
                DeviceModel xt1v2 = list[Mac("00:11:22:33:44:66")], xt4 = list[Mac("00:11:22:33:44:77")];
                Assert.Contains<Device>(xt4, list);
                // The type comes from the name before the space, and the version from the text
                // after it.
                Assert.Equal((DeviceType.XT1V2, "0.12.3.beta", IPAddress.Parse("127.0.0.2")), (xt1v2.DeviceType, xt1v2.DeviceFirmware.ToString(), xt1v2.Address));
                Assert.Equal((DeviceType.XT4, "1.4.0"), (xt4.DeviceType, xt4.DeviceFirmware.ToString()));
                lock (added)
                    Assert.Contains("00:11:22:33:44:77 Busy", added);

                // Paused, nothing ages; Resume asks at once, so the answer restores full life.
                second.Dispose();
                // Pause and Resume run on the dispatcher thread, like the list's creation.
                thread.Run(() => { list.Pause(); return 0; });
                // An answer already under way may still arrive; then nothing more may change.
                System.Threading.Thread.Sleep(300);
                float age = xt4.Age;
                System.Threading.Thread.Sleep(1000);
                // Exact float equality holds because a paused list never touches Age.
                Assert.Equal(age, xt4.Age);
                Assert.Equal(2, list.Count);

                // A device that stops answering is removed after MaxAge / Interval ticks.
                second = StartDevice("127.0.0.3", "00-11-22-33-44-77", "HPGW-MAX 1.5.0");
                // Resume asks at once, so the restarted device is answered within the first tick.
                thread.Run(() => { list.Resume(); return 0; });
                // The new firmware in its answer makes the list ask the device again.
                Assert.True(TestSupport.WaitUntil(() => xt4.DeviceFirmware.ToString() == "1.5.0" && xt4.Status == DeviceStatus.Ready), xt4.DeviceFirmware + " " + xt4.Status);
                second.Dispose();
                // 5000 ms leaves room above the three 300 ms ticks plus request time.
                Assert.True(TestSupport.WaitUntil(() => list.Count == 1, 5000), "the silent device was kept");
                lock (removed)
                    Assert.Equal(new[] { xt4 }, removed);
                // The remaining device is the same object that was found first, not a replacement.
                Assert.Same(xt1v2, list.ToArray().Single());
                // Paused before the devices and the thread are disposed, so no tick asks after
                // that.
                thread.Run(() => { list.Pause(); return 0; });
            }
        }

        [Fact]
        public async System.Threading.Tasks.Task UpdateReadsTheFirmwareOrReportsAnError()
        {
            using (StartDevice("127.0.0.5", "00:11:22:33:44:88", "HPGW-MAX2 2.0.1.rc1"))
            {
                DeviceModel device = Model("00:11:22:33:44:88", "127.0.0.5");
                await device.Update(false);
                Assert.Equal((DeviceStatus.Ready, DeviceType.XT2V2, "2.0.1.rc1"), (device.Status, device.DeviceType, device.DeviceFirmware.ToString()));
            }
            DeviceModel silent = Model("00:11:22:33:44:99");
            await silent.Update(false);
            Assert.Equal(DeviceStatus.Error, silent.Status);
        }

        [Fact]
        public void FlashXT2UploadsTheImageAndWaitsForTheDevice()
        {
            using (DeviceStandIn device = StartDevice("127.0.0.4", "00:11:22:33:44:55", "HPGW- 3.0.0"))
            {
                // A refused login gives false, and the device counts no upload.
                Assert.False(Flasher.FlashXT2(new Uri("http://127.0.0.4/action/upload"), new NetworkCredential("admin", "wrong"), new byte[] { 1 }));
                Assert.Equal(0, device.Uploads);
                // The image's first line after "XTFW " names the firmware. After a true return the
                // device already reports that name.
                Assert.True(Flasher.FlashXT2(new Uri("http://127.0.0.4/action/upload"), Factory, Encoding.ASCII.GetBytes("XTFW HPGW- 3.1.0\n\u0001\u0002")));
                Assert.Equal("HPGW- 3.1.0", device.Firmware);
            }
        }

        [Fact]
        public void FlashXT1SendsItsOwnRequestAndWaitsForTheDevice()
        {
            // A device with its own credential takes the upload with that credential.
            var own = new NetworkCredential("service", "xt1-secret");
            using (var device = new DeviceStandIn(IPAddress.Parse("127.0.0.4"), "00:11:22:33:44:55", "XT1 1.2.1", "Ready", own, Properties.Settings.Default.DiscoveryPort, 1000))
            {
                // A host name such as localhost is refused before any request is sent.
                Assert.Throws<ArgumentException>(() => Flasher.FlashXT1(new Uri("http://localhost/upload.cgi"), own, new byte[] { 1 }));
                Assert.True(Flasher.FlashXT1(new Uri("http://127.0.0.4/upload.cgi"), own, Encoding.ASCII.GetBytes("XTFW XT1 1.2.2\n\u0003")));
                Assert.Equal(("XT1 1.2.2", 1), (device.Firmware, device.Uploads));
            }
        }

        [Fact]
        public async System.Threading.Tasks.Task DeviceRequestsCarryTheQueryAndGiveTheAnswer()
        {
            var parameters = new Dictionary<string, string> { ["a"] = "1 2", ["b"] = "x" };
            // The query already in the URI is dropped; only the given parameters are sent, with
            // the space encoded as %20.
            var uri = new Uri("http://127.0.0.4/action/firmwareGet?dropped=1");
            using (StartDevice("127.0.0.4", "00:11:22:33:44:55", "HPGW-MAX 1.0.0"))
            {
                Assert.True(Flasher.ExecuteDeviceRequest(uri, out string answer, parameters, Factory));
                Assert.Contains("\"request\" : \"/action/firmwareGet?a=1%202&b=x\"", answer);
                Assert.Contains("\"xver\" : \"HPGW-MAX 1.0.0\"", await Flasher.ExecuteDeviceRequestAsync(uri, parameters, Factory));
                // A refused login gives null, not an exception.
                Assert.Null(await Flasher.ExecuteDeviceRequestAsync(uri, null, new NetworkCredential("admin", "wrong")));
                using (var client = new TimeoutWebClient())
                    Assert.Contains("HPGW-MAX 1.0.0", client.DownloadString("http://127.0.0.4/"));
            }
            // With no device left, the synchronous form gives false and sets the answer to null.
            Assert.False(Flasher.ExecuteDeviceRequest(uri, out string none, null, Factory));
            Assert.Null(none);
            await Assert.ThrowsAsync<ArgumentException>(() => Flasher.ExecuteDeviceRequestAsync(new Uri("http://localhost/"), null, Factory));
        }

        /// <summary>
        /// Exposes the protected Add and Remove of the list to the test.
        /// </summary>
        private sealed class TestList : DeviceList
        {
            internal void AddDevice(DeviceModel device) => Add(device);

            internal bool RemoveDevice(DeviceModel device) => Remove(device);
        }

        [Fact]
        public void DevicesCompareByMacAndTheListIndexFollowsItsChanges()
        {
            // Equality and order go by MAC alone: hex case and address do not matter.
            DeviceModel a = Model("00:00:00:00:00:0A"), b = Model("00:00:00:00:00:0B"), otherA = Model("00:00:00:00:00:0a", "127.0.0.8");
            Assert.True(a == otherA && a != b && a < b && b > a);
            Assert.Single(new HashSet<DeviceModel> { a, otherA });

            var list = new TestList();
            list.AddDevice(a);
            list.AddDevice(b);
            Assert.Same(b, list[b.MAC]);
            Assert.Equal(1, list.IndexOf(b.MAC));
            // A second device with a MAC already in the list is refused.
            Assert.Throws<ArgumentException>(() => list.AddDevice(Model("00:00:00:00:00:0B")));

            // Setting by MAC replaces the entry stored under that key.
            list[a.MAC] = otherA;
            Assert.Same(otherA, list[a.MAC]);
            Assert.True(list.RemoveDevice(b));
            Assert.Null(list[b.MAC]);
            // Reading an absent MAC gives null, but setting one throws instead of adding it.
            Assert.Throws<KeyNotFoundException>(() => list[b.MAC] = b);
        }
    }
}
