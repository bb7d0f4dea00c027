/*
 * Keeps the lights reported by the device list in three lists and sends them commands. A newly
 * discovered light goes into PendingDevices, its HID channel is opened and a serial-number request
 * is sent. The serial report that comes back through OnDeviceDataReceived moves the light to
 * ConnectedDevices if it is a mute button, and to DeniedDevices otherwise. The same data handler
 * turns mute reports into a cached button state plus MuteRead, and notification-ended reports into
 * PatternEnded unless suppression is active. Colour, pattern, wave, blink and desk-time commands
 * go only to ConnectedDevices, one light after another, through the single shared Instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using LuxaforSharp;
using MuteApp.utils;
using UsbHid;
using UsbHid.USB.Classes;
using Color = System.Windows.Media.Color;

namespace MuteApp.lux
{
    internal class LuxControl
    {
        private static LuxControl _instance;
        /// <summary>
        /// Created on the first read of Instance; the constructor subscribes to discovery and loss,
        /// so no light is tracked before that first read.
        /// </summary>
        public static LuxControl Instance => _instance ?? (_instance = new LuxControl());

        private readonly IDeviceList _deviceList;

        public event Action DeviceChanged;
        public event Action PatternEnded;
        public event Action MuteRead;
        public event Action DeviceDisconnected;

        /// <summary>
        /// Null until the first mute report arrives; GetCachedMuteButtonDown reports false in that
        /// case.
        /// </summary>
        private bool? _currentIsDownMuteButton;
        /// <summary>
        /// This class only clears it, when a notification-ended report arrives.
        /// </summary>
        public bool IsPlayingPattern { get; set; }

        /// <summary>
        /// A light is added only when none of the three lists already holds it. It moves between
        /// lists by being added to one and then removed from the other.
        /// </summary>
        public readonly IList<CombinedDevice> PendingDevices = new List<CombinedDevice>();
        public readonly IList<CombinedDevice> ConnectedDevices = new List<CombinedDevice>();
        public readonly IList<CombinedDevice> DeniedDevices = new List<CombinedDevice>();

        /// <summary>
        /// Number of IgnoreAllPatternEndedSignals calls still waiting; PatternEnded is suppressed
        /// while it is above zero.
        /// </summary>
        private int _ignorePatternEndedSignalLvl = 0;

        private LuxControl()
        {
            _deviceList = new DeviceList();
            _deviceList.DiscoveredDevice += DiscoveredDevice;
            _deviceList.LostDevice += LostDevice;
        }

        /// <summary>
        /// Each Raise helper does nothing when there are no subscribers, and otherwise runs the
        /// handlers on the calling thread.
        /// </summary>
        private void RaiseDeviceChanged()
        {
            if (DeviceChanged != null)
                DeviceChanged.Invoke();
        }

        private void RaisePatternEnded()
        {
            if (PatternEnded != null)
                PatternEnded.Invoke();
        }

        private void RaiseMuteStateRead()
        {
            if (MuteRead != null)
                MuteRead.Invoke();
        }

        private void RaiseDeviceDisconnected()
        {
            if (DeviceDisconnected != null)
                DeviceDisconnected.Invoke();
        }

        /// <summary>
        /// Results arrive through the DiscoveredDevice and LostDevice handlers, not as a return
        /// value.
        /// </summary>
        public void Scan()
        {
            _deviceList.Scan();
        }

        private void DiscoveredDevice(object sender, DeviceEventArguments args)
        {
            // Compares by Equals across all three lists, so a light reported twice does not get a
            // second HID channel or a second serial request.
            if (ConnectedDevices.Select(cD => cD.Device).Concat(PendingDevices.Select(cD => cD.Device)).Concat(DeniedDevices.Select(cD => cD.Device)).ToList().Contains(args.Device))
                return;
            var _device = args.Device;

            // args.Device must be a Device, because the cast throws otherwise.
            var device = new CombinedDevice(new UsbHidDevice(1240, 62322, _device.DevicePath), (Device) _device);
            PendingDevices.Add(device);
            
            // The handlers are attached before the serial request is sent, so the reply reaches
            // OnDeviceDataReceived, which finds this entry by its HidDevice.
            device.HidDevice.OnDisconnected += OnDeviceDisconnected;
            device.HidDevice.DataReceived += OnDeviceDataReceived;

            device.HidDevice.Connect();
            device.Device.RequestSerialNumber();
        }

        /// <summary>
        /// A light can be lost at any stage, so all three lists are searched; a matched entry has
        /// its channel closed and disposed. DeviceChanged is raised even when no list held the
        /// light.
        /// </summary>
        private void LostDevice(object sender, DeviceEventArguments args)
        {
            var device = ConnectedDevices.FirstOrDefault(d => d.Device.Equals(args.Device));

            if (device != null)
            {
                device.HidDevice.Disconnect();
                device.HidDevice.Dispose();
                ConnectedDevices.Remove(device);
            }

            device = PendingDevices.FirstOrDefault(d => d.Device.Equals(args.Device));

            if (device != null)
            {
                device.HidDevice.Disconnect();
                device.HidDevice.Dispose();
                PendingDevices.Remove(device);
            }

            device = DeniedDevices.FirstOrDefault(d => d.Device.Equals(args.Device));

            if (device != null)
            {
                device.HidDevice.Disconnect();
                device.HidDevice.Dispose();
                DeniedDevices.Remove(device);
            }

            RaiseDeviceChanged();
        }

        private void OnDeviceDisconnected(object sender, EventArgs e)
        {
            RaiseDeviceDisconnected();
        }

        /// <summary>
        /// Every classifier rejects buffers shorter than 9 bytes. Byte 1 selects the kind of
        /// report: 0x80 marks a serial report and 0x83 a mute report.
        /// </summary>
        private bool IsSerialNumberReport(IList<byte> buff)
        {
            if (buff.Count < 9) return false;
            return buff[1] == 0x80;
        }

        /// <summary>
        /// For Bluetooth or mute-button reports, bytes 3 to 8 form a big-endian value: 01 02 03 04
        /// 05 06 gives 0x010203040506. Otherwise only bytes 3 and 4 are used: 0x12 0x34 gives
        /// 0x1234. A non-serial report yields 0.
        /// </summary>
        private ulong GetSerialNumberFromReport(IList<byte> buff)
        {
            if (buff.Count < 9) return 0;
            if (buff[1] == 0x80)
            {
                if(IsBluetooth(buff))
                    return (((ulong) buff[3]) << 40) | (((ulong) buff[4]) << 32) | (((ulong) buff[5]) << 24) |
                           (((ulong) buff[6]) << 16) | (((ulong) buff[7]) << 8) | buff[8]; // Serial number is 6 bytes.
                if(IsMuteButton(buff))
                    return (((ulong) buff[3]) << 40) | (((ulong) buff[4]) << 32) | (((ulong) buff[5]) << 24) |
                           (((ulong) buff[6]) << 16) | (((ulong) buff[7]) << 8) | buff[8]; // Serial number is 6 bytes.
                return (((ulong)buff[3]) << 8) | buff[4]; // Serial number is 2 bytes only.
            }
            return 0;
        }

        /// <summary>
        /// Byte 2 of a serial report sorts the light: 10 to 29 is Bluetooth and 30 is a mute
        /// button, so the two never overlap. A value of 5 matches neither, and such a light is
        /// denied.
        /// </summary>
        private bool IsBluetooth(IList<byte> buff)
        {
            if (buff.Count < 9) return false;
            return buff[1] == 0x80 && (buff[2] >= 10 && buff[2] < 30);
        }

        private bool IsMuteButton(IList<byte> buff)
        {
            if (buff.Count < 9) return false;
            return buff[1] == 0x80 && buff[2] == 30;
        }

        private bool IsMuteReport(IList<byte> buff)
        {
            if (buff.Count < 9) return false;
            return buff[1] == 0x83;
        }

        /// <summary>
        /// True only for a mute report whose byte 2 is 1. A mute report with byte 2 equal to 0
        /// gives false, and so does any other report.
        /// </summary>
        private bool GetMuteButtonStateFromReport(IList<byte> buff)
        {
            if (buff.Count < 9) return false;
            return IsMuteReport(buff) && (buff[2] == 1);
        }

        /// <summary>
        /// Matches either of two fixed three-byte prefixes; the remaining bytes are not checked.
        /// </summary>
        private bool IsNotificationEndedReport(IList<byte> buff)
        {
            if (buff.Count < 9) return false;
            return (buff[0] == 0x00 && buff[1] == 0x00 && buff[2] == 0x01) || // Normal mode.
                   (buff[0] == 0x00 && buff[1] == 0x01 && buff[2] == 0x00); // Bluetooth mode.
        }

        /// <summary>
        /// The checks run in order (serial, mute, notification-ended), and the first match returns.
        /// An 8-byte buffer passes the length check here but fails every classifier, so it is
        /// dropped.
        /// </summary>
        private void OnDeviceDataReceived(object sender, EventArgs<byte[]> e)
        {
            IList<byte> buff = e.Value;
            
            if (buff == null) return;
            if (buff.Count < 8) return;

            if (IsSerialNumberReport(buff))
            {
                var serial = GetSerialNumberFromReport(buff);
                var isMuteButton = IsMuteButton(buff);
                var isBluetooth = IsBluetooth(buff);
                // The light is matched by comparing the sender with its HidDevice. A serial report
                // from a light that has already left PendingDevices is ignored.
                var device = PendingDevices.FirstOrDefault(o => o.HidDevice.Equals(sender));

                if (device != null)
                {
                    device.SerialNumber = serial;

                    // Only mute buttons reach ConnectedDevices and raise DeviceChanged. Other
                    // lights are denied without an event, and their channel stays open until
                    // LostDevice.
                    if (isMuteButton)
                    {
                        ConnectedDevices.Add(device);
                        PendingDevices.Remove(device);
                    }
                    else
                    {
                        if (isBluetooth)
                        {
                            device.Type = Types.Bluetooth;
                        }

                        DeniedDevices.Add(device);
                        PendingDevices.Remove(device);
                        return;
                    }

                    RaiseDeviceChanged();
                }

                return;
            }

            if (IsMuteReport(buff))
            {
                var state = GetMuteButtonStateFromReport(buff);
                MuteButtonStateChanged(state);
                return;
            }

            if (IsNotificationEndedReport(buff))
            {
                // Cleared even while suppression is active; only the event is held back.
                IsPlayingPattern = false;
                if(_ignorePatternEndedSignalLvl <= 0)
                    RaisePatternEnded();
                return;
            }
        }

        private void MuteButtonStateChanged(bool down)
        {
            _currentIsDownMuteButton = down;
                
            RaiseMuteStateRead();
        }

        /// <summary>
        /// Pending and denied lights do not count.
        /// </summary>
        public bool DeviceFound()
        {
            return ConnectedDevices.Any();
        }
        public bool GetCachedMuteButtonDown()
        {
            return _currentIsDownMuteButton != null && _currentIsDownMuteButton.Value;
        }

        /// <summary>
        /// HasBluetooth and HasMute look only at ConnectedDevices and compare the Type set on each
        /// entry.
        /// </summary>
        public bool HasBluetooth()
        {
            return ConnectedDevices.FirstOrDefault(o => o.Type == Types.Bluetooth) != null;
        }

        public bool HasMute()
        {
            return ConnectedDevices.FirstOrDefault(o => o.Type == Types.Mute) != null;
        }

        /// <summary>
        /// Calls can overlap. Each call raises the counter for its own interval, so pattern-ended
        /// events stay suppressed until the last interval has run out. The counter changes
        /// atomically, as the intervals end on other threads.
        /// </summary>
        public async Task IgnoreAllPatternEndedSignals(int milliseconds)
        {
            Interlocked.Increment(ref _ignorePatternEndedSignalLvl);
            await Task.Delay(milliseconds).ConfigureAwait(false);
            Interlocked.Decrement(ref _ignorePatternEndedSignalLvl);
        }

        public void SetColor(LedTarget target, Color color)
        {
            // Each of these void wrappers starts its task and returns at once, so the caller sees
            // neither the result nor any exception. The matching *Task method can be awaited
            // instead.
            SetColorTask(target, color).ConfigureAwait(false);
        }

        public void FadeColor(LedTarget target, Color color, byte? fadeInTime = null)
        {
            FadeColorTask(target, color, fadeInTime).ConfigureAwait(false);
        }

        public Task<bool> SetColorTask(LedTarget target, Color color)
        {
            return FadeColorTask(target, color);
        }

        /// <summary>
        /// When no light is connected, one scan is started first. Lights found by that scan land in
        /// PendingDevices and only count once their serial reply has moved them, so the second
        /// check succeeds only if that has already happened.
        /// </summary>
        public async Task<bool> FadeColorTask(LedTarget target, Color color, byte? fadeInTime = null)
        {
            if (!DeviceFound())
            {
                Scan();
            }

            if (DeviceFound())
            {
                var luxColor = new LuxaforSharp.Color(color.R, color.G, color.B);

                // The loop stops at the first light that fails and returns false, so later lights
                // keep their old colour. It runs over a copy of the list, which lights that come
                // or go while it awaits may change.
                foreach (var cD in ConnectedDevices.ToList())
                {
                    if (! await cD.Device.SetColor(target, luxColor, fadeInTime).ConfigureAwait(false))
                        return false;
                }

                return true;
            }

            return false;
        }

        public void PlayPattern(PatternType pattern, byte count = 1)
        {
            PlayPatternTask(pattern, count).ConfigureAwait(false);
        }

        /// <summary>
        /// Works like FadeColorTask but never scans. It returns false when no light is connected or
        /// at the first light that fails.
        /// </summary>
        public async Task<bool> PlayPatternTask(PatternType pattern, byte count = 1)
        {
            if (DeviceFound())
            {
                foreach (var cD in ConnectedDevices.ToList())
                {
                    if (!await cD.Device.CarryOutPattern(pattern, count))
                        return false;
                }

                return true;
            }

            return false;
        }

        public void PlayWave(WaveType waveType, Color color, byte speed, byte count = 1)
        {
            PlayWaveTask(waveType, color, speed, count).ConfigureAwait(false);
        }

        public async Task<bool> PlayWaveTask(WaveType waveType, Color color, byte speed, byte count = 1)
        {
            if (DeviceFound())
            {
                var luxColor = new LuxaforSharp.Color(color.R, color.G, color.B);

                foreach (var cD in ConnectedDevices.ToList())
                {
                    if (!await cD.Device.Wave(waveType, luxColor, speed, count))
                        return false;
                }

                return true;
            }

            return false;
        }

        public void PlayBlink(Color color, byte speed, byte count = 1)
        {
            PlayBlinkTask(color, speed, count).ConfigureAwait(false);
        }

        public async Task<bool> PlayBlinkTask(Color color, byte speed, byte count = 1)
        {
            if (DeviceFound())
            {
                var luxColor = new LuxaforSharp.Color(color.R, color.G, color.B);

                foreach (var cD in ConnectedDevices.ToList())
                {
                    // Blinks always use every LED, whatever the caller's setup.
                    if (!await cD.Device.Blink(LedTarget.All, luxColor, speed, count))
                        return false;
                }

                return true;
            }

            return false;
        }


        public void ChangeDesktimeEnabled(bool enabled, bool lightOff)
        {
            ChangeDesktimeEnabledTask(enabled, lightOff).ConfigureAwait(false);
        }

        /// <summary>
        /// The result of the colour change is not checked. The 50 ms pause runs whether or not
        /// lightOff is set, and then each light gets the command, stopping at the first failure.
        /// </summary>
        public async Task<bool> ChangeDesktimeEnabledTask(bool enabled, bool lightOff)
        {
            if (DeviceFound())
            {
                if (lightOff)
                    await SetColorTask(LedTarget.All, Colors.Black).ConfigureAwait(false);

                await Task.Delay(50).ConfigureAwait(false);

                foreach (var cD in ConnectedDevices.ToList())
                {
                    if (!await cD.Device.SendProductivityAppCommand(enabled))
                        return false;
                }

                return true;
            }

            return false;
        }
    }
}
