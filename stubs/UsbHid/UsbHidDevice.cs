// Stand-in for the UsbHid library, which no package registry here serves: opens one HID device
// through HidSharp and reads its input reports on a background thread.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using HidSharp;
using UsbHid.USB.Classes;

namespace UsbHid.USB.Classes
{
    public class EventArgs<T> : EventArgs
    {
        public EventArgs(T value)
        {
            Value = value;
        }

        public T Value { get; }
    }
}

namespace UsbHid
{
    public class UsbHidDevice : IDisposable
    {
        private readonly int _vendorId;
        private readonly int _productId;
        private readonly string _devicePath;
        private HidStream _stream;
        private volatile bool _connected;

        public event EventHandler<EventArgs<byte[]>> DataReceived;
        public event EventHandler OnDisconnected;

        public UsbHidDevice(int vendorId, int productId, string devicePath)
        {
            _vendorId = vendorId;
            _productId = productId;
            _devicePath = devicePath;
        }

        public bool Connect()
        {
            if (_connected) return true;

            var device = DeviceList.Local.GetHidDevices(_vendorId, _productId).FirstOrDefault(d => d.DevicePath == _devicePath);
            if (device == null || !device.TryOpen(out _stream))
                return false;

            _stream.ReadTimeout = Timeout.Infinite;
            _connected = true;
            new Thread(ReadReports) { IsBackground = true }.Start(_stream);
            return true;
        }

        public void Disconnect()
        {
            _connected = false;
            _stream?.Dispose();
            _stream = null;
        }

        public void Dispose()
        {
            Disconnect();
        }

        /// <summary>
        /// Each input report is handed on as read, report id at index 0. A read that fails while
        /// still connected means the device went away.
        /// </summary>
        private void ReadReports(object state)
        {
            var stream = (HidStream)state;
            try
            {
                while (_connected)
                {
                    var report = stream.Read();
                    DataReceived?.Invoke(this, new EventArgs<byte[]>(report));
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                if (_connected)
                {
                    _connected = false;
                    OnDisconnected?.Invoke(this, EventArgs.Empty);
                }
            }
        }
    }
}
