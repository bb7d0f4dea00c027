// Stand-in for the LuxaforSharp library, which no package registry here serves: one light,
// driven by writing one output report per command through HidSharp. The command bytes and the
// report layout are this replacement's own.
using System.Threading.Tasks;
using HidSharp;

namespace LuxaforSharp
{
    public enum LedTarget : byte
    {
        All = 0xFF
    }

    public enum PatternType : byte
    {
        Traffic = 1,
        RandomPattern,
        Police,
        Fire,
        Lightning,
        Rainbow,
        Fade
    }

    public enum WaveType : byte
    {
        Doubled = 1,
        Rounded
    }

    public class Color
    {
        public Color(byte r, byte g, byte b)
        {
            Red = r;
            Green = g;
            Blue = b;
        }

        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
    }

    public class Device
    {
        private const byte ReportId = 0x00;
        private const byte SetColorCommand = 0x01;
        private const byte FadeColorCommand = 0x02;
        private const byte BlinkCommand = 0x03;
        private const byte WaveCommand = 0x04;
        private const byte PatternCommand = 0x06;
        private const byte ProductivityAppCommand = 0x07;
        private const byte SerialNumberCommand = 0x80;

        private readonly HidDevice _hidDevice;

        public Device(HidDevice hidDevice)
        {
            _hidDevice = hidDevice;
        }

        public string DevicePath => _hidDevice.DevicePath;

        public Task<bool> RequestSerialNumber()
        {
            return Send(SerialNumberCommand);
        }

        public Task<bool> SetColor(LedTarget target, Color color, byte? fadeInTime = null)
        {
            if (fadeInTime == null)
                return Send(SetColorCommand, (byte)target, color.Red, color.Green, color.Blue);
            return Send(FadeColorCommand, (byte)target, color.Red, color.Green, color.Blue, fadeInTime.Value);
        }

        public Task<bool> CarryOutPattern(PatternType pattern, byte count)
        {
            return Send(PatternCommand, (byte)pattern, count);
        }

        public Task<bool> Wave(WaveType type, Color color, byte speed, byte count)
        {
            return Send(WaveCommand, (byte)type, color.Red, color.Green, color.Blue, speed, count);
        }

        public Task<bool> Blink(LedTarget target, Color color, byte speed, byte count)
        {
            return Send(BlinkCommand, (byte)target, color.Red, color.Green, color.Blue, speed, count);
        }

        public Task<bool> SendProductivityAppCommand(bool enabled)
        {
            return Send(ProductivityAppCommand, (byte)(enabled ? 1 : 0));
        }

        /// <summary>
        /// Writes the report id, the command byte and its values, padded to the device's output
        /// report length; false when the device cannot be opened or the write fails.
        /// </summary>
        private Task<bool> Send(byte command, params byte[] values)
        {
            return Task.Run(() =>
            {
                try
                {
                    var report = new byte[System.Math.Max(_hidDevice.GetMaxOutputReportLength(), values.Length + 2)];
                    report[0] = ReportId;
                    report[1] = command;
                    values.CopyTo(report, 2);

                    if (!_hidDevice.TryOpen(out HidStream stream))
                        return false;
                    using (stream)
                    {
                        stream.Write(report);
                    }
                    return true;
                }
                catch (System.Exception)
                {
                    return false;
                }
            });
        }
    }
}
