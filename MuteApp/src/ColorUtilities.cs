/*
 * Static color helpers for the slider and settings UI: HSV to and from WPF colors, a sampled hue
 * spectrum for gradients, and conversion to System.Drawing colors. Hue is in degrees, and
 * saturation and value are in the range 0 to 1.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace MuteApp
{
    internal static class ColorUtilities
    {
        public static void ColorToHSV(Color color, out double hue, out double saturation, out double value)
        {
            int max = Math.Max(color.R, Math.Max(color.G, color.B));
            int min = Math.Min(color.R, Math.Min(color.G, color.B));

            var col = System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);

            // The hue comes from System.Drawing; saturation and value are computed here from the
            // largest and smallest channel.
            hue = col.GetHue();
            // For example (200, 100, 50): max 200 and min 50 give saturation 1 − 50/200 = 0.75 and
            // value 200/255 ≈ 0.784; black gives saturation 0 instead of dividing by zero.
            saturation = (max == 0) ? 0 : 1d - (1d * min / max);
            value = max / 255d;
        }

        public static Color ColorFromHSV(double hue, double saturation, double value)
        {
            // Splits the hue wheel into six 60-degree sectors; the % 6 maps 360 back to sector 0,
            // which is red.
            int hi = Convert.ToInt32(Math.Floor(hue / 60)) % 6;
            // f is the position inside the sector; for hue 90, hi is 1 and f is 0.5, so q = 127.5
            // rounds to 128 and the result is (128, 255, 0).
            double f = hue / 60 - Math.Floor(hue / 60);

            value *= 255;
            // Convert.ToByte rounds and throws OverflowException outside 0 to 255, so value and
            // saturation must stay in 0 to 1.
            byte v = Convert.ToByte(value);
            byte p = Convert.ToByte(value * (1 - saturation));
            byte q = Convert.ToByte(value * (1 - f * saturation));
            byte t = Convert.ToByte(value * (1 - (1 - f) * saturation));

            if (hi == 0)
                return Color.FromArgb(255, v, t, p);
            else if (hi == 1)
                return Color.FromArgb(255, q, v, p);
            else if (hi == 2)
                return Color.FromArgb(255, p, v, t);
            else if (hi == 3)
                return Color.FromArgb(255, p, q, v);
            else if (hi == 4)
                return Color.FromArgb(255, t, p, v);
            else
                return Color.FromArgb(255, v, p, q);
        }

        public static List<Color> GenerateHsvSpectrum()
        {
            List<Color> spectrum = new List<Color>(8);
            // Adds hues 0, 12 … 336 (29 colors), then red again so the gradient closes the wheel:
            // 30 colors in all.
            for (int i = 0; i < 29; i++)
            {
                spectrum.Add(ColorFromHSV(i * 12, 1.0, 1.0));
            }
            spectrum.Add(ColorFromHSV(0, 1.0, 1.0));

            return spectrum;
        }

        public static System.Drawing.Color MediaColorToDrawingColor(Color col)
        {
            return System.Drawing.Color.FromArgb(col.A, col.R, col.G, col.B);
        }
    }
}
