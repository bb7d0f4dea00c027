// Stand-in for the LuxaforSharp library, which no package registry here serves: finds the
// USB lights through HidSharp and reports the ones that come and go between scans.
using System;
using System.Collections.Generic;
using System.Linq;

namespace LuxaforSharp
{
    public class DeviceEventArguments : EventArgs
    {
        public DeviceEventArguments(Device device)
        {
            Device = device;
        }

        public Device Device { get; }
    }

    public interface IDeviceList
    {
        event EventHandler<DeviceEventArguments> DiscoveredDevice;
        event EventHandler<DeviceEventArguments> LostDevice;

        void Scan();
    }

    public class DeviceList : IDeviceList
    {
        public const int VendorId = 1240;
        public const int ProductId = 62322;

        // One Device object per device path, so a light keeps the same object across scans.
        private readonly Dictionary<string, Device> _known = new Dictionary<string, Device>();

        public event EventHandler<DeviceEventArguments> DiscoveredDevice;
        public event EventHandler<DeviceEventArguments> LostDevice;

        public void Scan()
        {
            var present = HidSharp.DeviceList.Local.GetHidDevices(VendorId, ProductId)
                .GroupBy(hid => hid.DevicePath)
                .ToDictionary(group => group.Key, group => group.First());

            foreach (var path in _known.Keys.Where(path => !present.ContainsKey(path)).ToList())
            {
                var lost = _known[path];
                _known.Remove(path);
                LostDevice?.Invoke(this, new DeviceEventArguments(lost));
            }

            foreach (var pair in present.Where(pair => !_known.ContainsKey(pair.Key)))
            {
                var found = new Device(pair.Value);
                _known.Add(pair.Key, found);
                DiscoveredDevice?.Invoke(this, new DeviceEventArguments(found));
            }
        }
    }
}
