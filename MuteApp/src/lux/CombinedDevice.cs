using LuxaforSharp;
using UsbHid;

namespace MuteApp.lux
{
    public enum Types
    {
        Mute,
        Bluetooth
    }

    /// <summary>
    /// The two handles of one light: the HID connection that reads its reports and the device
    /// that sends it colours and patterns. A light counts as a mute button until its serial
    /// reply says otherwise.
    /// </summary>
    public class CombinedDevice
    {
        public CombinedDevice(UsbHidDevice hidDevice, Device device)
        {
            HidDevice = hidDevice;
            Device = device;
        }

        public UsbHidDevice HidDevice { get; }
        public Device Device { get; }
        public ulong SerialNumber { get; set; }
        public Types Type { get; set; } = Types.Mute;
    }
}
