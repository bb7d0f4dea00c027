/*
 * Drives the Luxafor light through LuxControl. Most colors are first scaled by the shared
 * Brightness through an HSV round trip. The last color sent is cached in LastColor, so a repeated
 * request for the same color skips the device unless forced. SetSolidColor also records the chosen
 * solid color, which RestoreSolidColorToDevice sends again. PlayPattern maps a pattern ID to one
 * of three device modes: a built-in pattern, a blink or a wave.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Media;
using LuxaforSharp;
using Color = System.Windows.Media.Color;
using MuteApp.forms;
using MuteApp.lux;

namespace MuteApp
{
    internal static class LuxLight
    {
        //
        // Events, by now if someone needs to change the color
        // due a light change
        //
        public static event ColorEventHandler OnLightSet;

        //
        // Color / brightness properties
        //
        public static Color SelectedSolidColor
        {
            get
            {
                return LastColorSolid;
            }
        }

        public static double Brightness
        {
            get
            {
                return FBrightness;
            }
            set
            {
                FBrightness = value;
            }
        }
        
        private static MainWindow MainForm
        {
            get
            {
                return (MainWindow)System.Windows.Application.Current.MainWindow;
            }
        }

        //
        // Internal light / brightness settings
        //
        static Color LastColor = Colors.Transparent;
        static Color LastColorSolid = LuxSettings.SelectedColor;
        /// <summary>
        /// Multiplier for the HSV value of each color passed through BrightenColor; 0.5 halves it.
        /// </summary>
        static double FBrightness = 0.5;


        //
        // Light transformations
        //
        private static Color BrightenColor(Color col, double brightness)
        {
            // Brighen color
            double h, s, v;
            ColorUtilities.ColorToHSV(col, out h, out s, out v);
            // Only V is scaled and hue and saturation are kept, so pure red (V 1) at brightness
            // 0.5 becomes V 0.5, a darker red rather than a paler one.
            v = brightness * v;
            return ColorUtilities.ColorFromHSV(h, s, v);
        }

        private static Color BrightenColor(Color col)
        {
            return BrightenColor(col, FBrightness);
        }

        //
        // Set functions
        //
        public static void SetSolidColor(Color col, bool sendToDevice = true, bool forceSend = false)
        {
            // Listeners hear the requested color before anything is sent to the device.
            if (OnLightSet != null)
            {
                OnLightSet(col);
            }
            
            col = LuxLight.SetLight(col, sendToDevice, forceSend);
            // Recorded even when sendToDevice is false, so the choice is kept for
            // RestoreSolidColorToDevice.
            LastColorSolid = col;
        }

        public static Color SetLight(Color col, bool sendToDevice = true, bool forceSend = false)
        {
            // The cache compares the unscaled color, so a brightness change alone does not resend
            // the same color unless forceSend is set. LastColor only changes when a send happens.
            if (forceSend || (sendToDevice && LastColor != col))
            {
                // The device gets the brightness-scaled color while LastColor keeps the requested
                // one.
                LuxControl.Instance.SetColor(LedTarget.All, BrightenColor(col));

                LastColor = col;
            }

            return col;
        }

        private static async Task SetLightAsync(Color col, bool sendToDevice = true, bool forceSend = false)
        {
            // Unlike SetLight, this leaves LastColor as it was after sending.
            if (forceSend || (sendToDevice && LastColor != col))
            {
                await LuxControl.Instance.SetColorTask(LedTarget.All, BrightenColor(col)).ConfigureAwait(false);
            }
        }

        private static async Task SetLightInMaxBrightnessAsync(Color col, bool sendToDevice = true, bool forceSend = false)
        {
            // Same check as SetLightAsync, but brightness is fixed at 1.0, so the color's full HSV
            // value reaches the device.
            if (forceSend || (sendToDevice && LastColor != col))
            {
                await LuxControl.Instance.SetColorTask(LedTarget.All, BrightenColor(col, 1.0f)).ConfigureAwait(false);
            }
        }

        //
        // Switchs off with temporary color
        //
        public static void SwitchOffTemporary()
        {
            // Black goes out unscaled and bypasses the LastColor cache, so LightToDevice can later
            // send the previous color again and SetLight still treats that color as current.
            LuxControl.Instance.SetColor(LedTarget.All, Color.FromArgb(255, 0, 0, 0));
        }

        public static async Task SwitchOffTemporaryAsync()
        {
            await LuxControl.Instance.SetColorTask(LedTarget.All, Color.FromArgb(255, 0, 0, 0));
        }

        /// <summary>
        /// Goes through the LastColor cache, so nothing is sent when the solid color equals the
        /// last color sent.
        /// </summary>
        public static void RestoreSolidColorToDevice()
        {
            LuxLight.SetLight(LastColorSolid, true, false);
        }

        public static void LightToDevice()
        {
            // Transparent marks an empty cache, as at startup or after ForgetLastColor; nothing is
            // sent then.
            if (LastColor != Colors.Transparent)
                LuxControl.Instance.SetColor(LedTarget.All, BrightenColor(LastColor));
        }

        public static async Task<bool> LightToDeviceAsync()
        {
            // Gives false without touching the device when nothing is cached, otherwise the result
            // of the device call.
            if (LastColor != Colors.Transparent)
                return await LuxControl.Instance.SetColorTask(LedTarget.All, BrightenColor(LastColor));
            else
                return false;
        }

        //
        // Patterns functions
        //
        public static async Task<bool> PlayPattern(LuxPattern pattern, byte times = 0)
        {
            // A times of 0 falls back to the pattern's own PlayTimes.
            if (times == 0)
                times = (byte)pattern.PlayTimes;

            // IDs below 100 pick a built-in pattern, 100 to 199 or exactly 1001 a blink, and any
            // other ID a wave.
            if (pattern.ID < 100)
            {
                PatternType type = (PatternType)1;
                // An ID below 100 not listed here keeps the type set just above.
                switch (pattern.ID)
                {
                    case 5:
                        type = PatternType.Rainbow;
                        break;
                    case 2:
                        type = PatternType.RandomPattern;
                        break;
                    case 3:
                        type = PatternType.Police;
                        break;
                    case 4:
                        type = PatternType.Fire;
                        break;
                    case 6:
                        type = PatternType.Lightning;
                        break;
                    case 7:
                        type = PatternType.Traffic;
                        break;
                    case 8:
                        type = PatternType.Fade;
                        break;
                }

                LuxControl.Instance.IsPlayingPattern = true;
                return await LuxControl.Instance.PlayPatternTask(type, times).ConfigureAwait(false);
            }
            else if (pattern.ID < 200 || pattern.ID == 1001)
            {
                Color c = System.Windows.Media.Colors.Red;
                // Blinks run at speed 10 unless case 1001 computes a speed, and an ID from 100 to
                // 199 not listed here blinks red.
                byte speed = 10;
                switch (pattern.ID)
                {
                    case 101:
                        c = System.Windows.Media.Colors.Red;
                        break;
                    case 102:
                        c = System.Windows.Media.Colors.Lime;
                        break;
                    case 103:
                        c = System.Windows.Media.Colors.Blue;
                        break;
                    case 104:
                        c = System.Windows.Media.Colors.White;
                        break;
                    case 105:
                        c = System.Windows.Media.Colors.Yellow;
                        break;
                    case 106:
                        c = System.Windows.Media.Colors.Magenta;
                        break;
                    case 107:
                        c = System.Windows.Media.Colors.Cyan;
                        break;
                    case 1001:
                        {
                            // The blink color is red already scaled by the current brightness, so
                            // it follows the brightness setting.
                            c = BrightenColor(Colors.Red);
                            byte bright = c.R;
                            // Blink speed goes up as brightness goes down; for red scaled to R
                            // 128, speed is 25500 / 256 = 99. Below R 50 it stays at 255.
                            if (bright > 0)
                                speed = (byte)Math.Min(255, 25500 / (bright * 2));

                            // Red is forced onto the device, then there is a 50 ms pause before
                            // the blink starts; LastColor is not changed.
                            await SetLightAsync(System.Windows.Media.Colors.Red, true, true).ConfigureAwait(false);
                            await Task.Delay(50).ConfigureAwait(false);

                            break;
                        }
                }

                LuxControl.Instance.IsPlayingPattern = true;
                return await LuxControl.Instance.PlayBlinkTask(c, speed, times).ConfigureAwait(false);
            }
            else
            {
                Color col1 = System.Windows.Media.Colors.White;
                Color col2 = System.Windows.Media.Colors.Red;
                // Any wave ID other than 201 to 203 gets a white then red doubled wave at speed 5.
                WaveType type = WaveType.Doubled;
                byte speed = 5;
                switch (pattern.ID)
                {
                    case 201:
                        col1 = System.Windows.Media.Colors.Cyan;
                        col2 = System.Windows.Media.Colors.Blue;
                        break;
                    case 202:
                        col1 = System.Windows.Media.Colors.Blue;
                        col2 = System.Windows.Media.Colors.White;
                        break;
                    case 203:
                        col1 = System.Windows.Media.Colors.Magenta;
                        col2 = System.Windows.Media.Colors.Lime;
                        type = WaveType.Rounded;
                        break;
                }

                LuxControl.Instance.IgnoreAllPatternEndedSignals(200);

                // Switch the current light to the first color at full brightness
                await SetLightInMaxBrightnessAsync(col1, true, true).ConfigureAwait(false);
                // A 50 ms pause separates setting the first color from starting the wave.
                await Task.Delay(50).ConfigureAwait(false);

                LuxControl.Instance.IsPlayingPattern = true;
                return await LuxControl.Instance.PlayWaveTask(type, col2, speed, times).ConfigureAwait(false);
            }
        }

        //
        // Forget last color
        //
        public static void ForgetLastColor()
        {
            // Since only Transparent marks an empty cache, the next SetLight reaches the device
            // unless it asks for Transparent itself.
            LastColor = Colors.Transparent;
        }
    }
}
