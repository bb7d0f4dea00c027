/*
 * Tests the singleton light controller through reflection. Its device lists, cached button state
 * and events are reached by name, and reports are fed straight into its private data handler
 * instead of coming from a HID reader. Every test shares the one Instance, so each test puts back
 * what it changed in a finally block. A fake HidSharp device and stream record the output reports
 * that a pattern writes. The member names are strings, so a renamed member fails only when the
 * test runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using HidSharp;
using LuxaforSharp;
using Device = LuxaforSharp.Device;
using MuteApp.lux;
using UsbHid;
using UsbHid.USB.Classes;
using Xunit;

namespace MuteApp.Tests
{
    public class LuxTests
    {
        // LuxControl is internal, and Mono cannot read the program's InternalsVisibleTo beside
        // its WPF ThemeInfo attribute, so the test reaches it through reflection.
        private static readonly Type LuxControlType = typeof(LuxPatterns).Assembly.GetType("MuteApp.lux.LuxControl", true);

        private static bool Ask(object control, string method)
        {
            // Invokes a public parameterless method and unboxes its bool result.
            return (bool)LuxControlType.GetMethod(method).Invoke(control, null);
        }

        private static object Control
        {
            // Read on every use, so each helper works on the same live singleton.
            get { return LuxControlType.GetProperty("Instance").GetValue(null); }
        }

        private static IList<CombinedDevice> List(string name)
        {
            // Returns the controller's own list object, so adds and clears made here change the
            // controller's state directly.
            return (IList<CombinedDevice>)LuxControlType.GetField(name).GetValue(Control);
        }

        // Hands a report to the handler as the HID reader does.
        private static void Receive(UsbHidDevice sender, params byte[] report)
        {
            LuxControlType.GetMethod("OnDeviceDataReceived", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(Control, new object[] { sender, new EventArgs<byte[]>(report) });
        }

        private static CombinedDevice Pending()
        {
            // Only the HID side is set, and the second argument is null.
            var device = new CombinedDevice(new UsbHidDevice(1240, 62322, "test"), null);
            List("PendingDevices").Add(device);
            return device;
        }

        [Fact]
        public void SerialReportsSortPendingLights()
        {
            var changes = 0;
            Action changed = () => changes++;
            var deviceChanged = LuxControlType.GetEvent("DeviceChanged");
            deviceChanged.AddEventHandler(Control, changed);
            var button = Pending();
            var bluetooth = Pending();
            var other = Pending();
            try
            {
                // A seven-byte report leaves the device pending. The nine-byte report below moves
                // it to ConnectedDevices, and its bytes 1 and 2 give the serial 1 × 256 + 2 = 258.
                Receive(button.HidDevice, 0, 0x80, 30, 0, 0, 0, 0);
                Assert.Contains(button, List("PendingDevices"));

                Receive(button.HidDevice, 0, 0x80, 30, 0, 0, 0, 0, 1, 2);
                Assert.Contains(button, List("ConnectedDevices"));
                Assert.Equal(258UL, button.SerialNumber);
                Assert.Equal(Types.Mute, button.Type);
                Assert.True(Ask(Control, "HasMute"));
                // Only the first accepted light raises DeviceChanged.
                Assert.Equal(1, changes);

                // Both later lights give serial 258 again, one with type byte 10 and one with 1
                // and 2 placed earlier in the report. The test expects both in DeniedDevices in
                // arrival order, typed Bluetooth and Mute, with no further DeviceChanged and
                // nothing left pending.
                Receive(bluetooth.HidDevice, 0, 0x80, 10, 0, 0, 0, 0, 1, 2);
                Receive(other.HidDevice, 0, 0x80, 31, 1, 2, 0, 0, 0, 0);
                Assert.Equal(new[] { bluetooth, other }, List("DeniedDevices"));
                Assert.Equal(258UL, bluetooth.SerialNumber);
                Assert.Equal(Types.Bluetooth, bluetooth.Type);
                Assert.Equal(258UL, other.SerialNumber);
                Assert.Equal(Types.Mute, other.Type);
                Assert.Equal(1, changes);
                Assert.Empty(List("PendingDevices"));
            }
            finally
            {
                // Detaches the handler and empties the shared lists even after a failed assert, so
                // other tests start from a clean controller.
                deviceChanged.RemoveEventHandler(Control, changed);
                foreach (var name in new[] { "PendingDevices", "ConnectedDevices", "DeniedDevices" })
                    List(name).Clear();
            }
        }

        [Fact]
        public void MuteReportsCacheTheButtonState()
        {
            var reads = 0;
            Action read = () => reads++;
            var muteRead = LuxControlType.GetEvent("MuteRead");
            muteRead.AddEventHandler(Control, read);
            // Saved so that the cached state can be restored after the test.
            var cached = LuxControlType.GetField("_currentIsDownMuteButton", BindingFlags.NonPublic | BindingFlags.Instance);
            var found = cached.GetValue(Control);
            var sender = new UsbHidDevice(1240, 62322, "test");
            try
            {
                // The value 1 in a nine-byte report caches the button as down and raises MuteRead.
                Receive(sender, 0, 0x83, 1, 0, 0, 0, 0, 0, 0);
                Assert.True(Ask(Control, "GetCachedMuteButtonDown"));
                Assert.Equal(1, reads);

                // An eight-byte report is ignored: the state stays down, and the read count of 2
                // below shows that MuteRead was not raised.
                Receive(sender, 0, 0x83, 2, 0, 0, 0, 0, 0);
                Assert.True(Ask(Control, "GetCachedMuteButtonDown"));

                Receive(sender, 0, 0x83, 2, 0, 0, 0, 0, 0, 0);
                Assert.False(Ask(Control, "GetCachedMuteButtonDown"));
                Assert.Equal(2, reads);
            }
            finally
            {
                muteRead.RemoveEventHandler(Control, read);
                cached.SetValue(Control, found);
            }
        }

        // A light that keeps each output report it is sent; Written runs after every write.
        private class TestHidDevice : HidDevice
        {
            /// <summary>
            /// One entry per Write, copied from the slice of the caller's buffer.
            /// </summary>
            public readonly List<byte[]> Reports = new List<byte[]>();
            public Action Written;

            public override string DevicePath => "test";
            public override int VendorID => 1240;
            public override int ProductID => 62322;
            public override int ReleaseNumberBcd => 0;
            public override string GetFileSystemName() => DevicePath;
            public override int GetMaxFeatureReportLength() => 0;
            public override int GetMaxInputReportLength() => 0;
            /// <summary>
            /// Output is the only report with a nonzero length, nine bytes.
            /// </summary>
            public override int GetMaxOutputReportLength() => 9;
            protected override DeviceStream OpenDeviceDirectly(OpenConfiguration openConfig) => new TestHidStream(this);
        }

        private class TestHidStream : HidStream
        {
            private readonly TestHidDevice _light;

            public TestHidStream(TestHidDevice light) : base(light)
            {
                _light = light;
            }

            public override int ReadTimeout { get; set; }
            public override int WriteTimeout { get; set; }
            public override void GetFeature(byte[] buffer, int offset, int count) => throw new NotSupportedException();
            public override void SetFeature(byte[] buffer, int offset, int count) => throw new NotSupportedException();
            /// <summary>
            /// Reading throws, so the fake stream serves only writes.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();

            public override void Write(byte[] buffer, int offset, int count)
            {
                _light.Reports.Add(buffer.Skip(offset).Take(count).ToArray());
                // Runs after the report is stored, which lets a test change the controller in the
                // middle of a send.
                _light.Written?.Invoke();
            }
        }

        [Fact]
        public void PatternsPlayOnWhileALightIsPluggedIn()
        {
            var first = new TestHidDevice();
            var plugged = new CombinedDevice(new UsbHidDevice(1240, 62322, "plugged"), new Device(new TestHidDevice()));
            // The serial report that connects a light arrives while the pattern is being sent.
            first.Written = () => List("ConnectedDevices").Add(plugged);
            // Only first is connected when the pattern starts, and plugged joins during its write.
            List("ConnectedDevices").Add(new CombinedDevice(new UsbHidDevice(1240, 62322, "test"), new Device(first)));
            try
            {
                var played = (Task<bool>)LuxControlType.GetMethod("PlayPatternTask").Invoke(Control, new object[] { PatternType.Police, (byte)1 });

                // Result blocks until the task ends. The task must report success, and the first
                // light must have received exactly one report even though the connected list grew
                // during the send.
                Assert.True(played.Result);
                Assert.Single(first.Reports);
            }
            finally
            {
                List("ConnectedDevices").Clear();
            }
        }

        [Fact]
        public void PatternsAreFoundById()
        {
            var patterns = new LuxPatterns();

            Assert.Equal("Police", patterns.GetPatternById(5).Title);
            // An unknown id gives null instead of throwing.
            Assert.Null(patterns.GetPatternById(999));
        }

        [Fact]
        public void NoDeviceAttachedAfterScan()
        {
            var control = Control;
            // Passes only when the scan finds no light on the machine running the tests. The mute
            // flag and the cached button state must then read false as well.
            LuxControlType.GetMethod("Scan").Invoke(control, null);

            Assert.False(Ask(control, "DeviceFound"));
            Assert.False(Ask(control, "HasMute"));
            Assert.False(Ask(control, "GetCachedMuteButtonDown"));
        }
    }
}
