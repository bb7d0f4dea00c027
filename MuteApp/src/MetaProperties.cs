/*
 * Helpers for WPF menu icons, plus a small flag utility. FlagSetter sets a bool to true and
 * returns its old value so the caller can restore it later. IconMetaProperties adds two attached
 * brush properties to any element. RefreshSolidColorMenuItemIcon reads both from an Image and
 * draws a circle in the IconColor color, with the SendColor color compared against the selected
 * color. When the two match the circle is filled, otherwise only outlined, and the drawn bitmap
 * becomes the image's Source.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MuteApp
{
    internal static class FlagSetter
    {
        /// <summary>
        /// Pairing old = Start(ref f) with End(ref f, old) leaves the flag as it was before, even
        /// when such pairs nest.
        /// </summary>
        public static bool Start( ref bool flag )
        {
            bool oldState = flag;
            flag = true;
            return oldState;
        }

        public static void End( ref bool flag, bool restore_val )
        {
            flag = restore_val;
        }
    }
    public static class IconMetaProperties
    {
        /// <summary>
        /// Registered as attached, so any UIElement can carry it; it defaults to null.
        /// </summary>
        public readonly static DependencyProperty IconColorProperty =
            DependencyProperty.RegisterAttached(
                "IconColor",
                typeof(SolidColorBrush),
                typeof(IconMetaProperties),
                new FrameworkPropertyMetadata((SolidColorBrush)null)
            );

        public readonly static DependencyProperty SendColorProperty =
            DependencyProperty.RegisterAttached(
                "SendColor", 
                typeof(SolidColorBrush),
                typeof(IconMetaProperties),
                new FrameworkPropertyMetadata((SolidColorBrush)null)
            );

        public static SolidColorBrush GetIconColor(UIElement element)
        {
            if (element == null)
            {
                throw new ArgumentNullException("element");
            }
            return (SolidColorBrush)element.GetValue(IconMetaProperties.IconColorProperty);
        }

        public static void SetIconColor(UIElement element, SolidColorBrush value)
        {
            if (element == null)
            {
                throw new ArgumentNullException("element");
            }
            element.SetValue(IconMetaProperties.IconColorProperty, value);
        }

        public static SolidColorBrush GetSendColor(UIElement element)
        {
            if (element == null)
            {
                throw new ArgumentNullException("element");
            }
            return (SolidColorBrush)element.GetValue(IconMetaProperties.SendColorProperty);
        }

        public static void SetSendColor(UIElement element, SolidColorBrush value)
        {
            if (element == null)
            {
                throw new ArgumentNullException("element");
            }
            element.SetValue(IconMetaProperties.SendColorProperty, value);
        }
        
        public static void RefreshSolidColorMenuItemIcon(System.Windows.Media.Color selectedColor, System.Windows.Controls.Image icon, int w = 0, int h = 0)
        {
            if (icon != null)
            {
                // Both attached properties must be set on the icon, since ToString is called on
                // each value directly. A SolidColorBrush prints its color as a string such as
                // "#FFFF0000", which ColorConverter parses back.
                String v1 = icon.GetValue(IconMetaProperties.IconColorProperty).ToString();
                String v2 = icon.GetValue(IconMetaProperties.SendColorProperty).ToString();
                
                // An empty IconColor string skips drawing and leaves the current Source in place.
                if (v1 != "")
                {
                    bool filled = false;
                    // Exact ARGB equality decides the fill, so a selected color that differs by
                    // one in any channel, alpha included, gets an outline.
                    if (v2 != "" &&
                        (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(v2) == selectedColor)
                    {
                        filled = true;
                    }

                    var col = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(v1);
                    
                    // A size of 0 means use the image's own size, rounded, or 16 pixels when it is
                    // unset (NaN); for example, a Width of 15.6 gives 16.
                    if (w == 0)
                    {
                        if (Double.IsNaN(icon.Width))
                            w = 16;
                        else
                            w = (int) Math.Round(icon.Width);
                    }

                    if (h == 0)
                    {
                        if (Double.IsNaN(icon.Height))
                            h = 16;
                        else
                            h = (int)Math.Round(icon.Height);
                    }

                    DrawMenuIcon(icon, w, h, col, filled);
                }
            }
        }

        private static void DrawMenuIcon(System.Windows.Controls.Image icon, int w, int h, System.Windows.Media.Color col, bool filled)
        {
            // A premultiplied 32-bit bitmap at 96 DPI, so one pixel equals one device-independent
            // unit.
            WriteableBitmap wb = new WriteableBitmap(w, h, 96, 96, PixelFormats.Pbgra32, null);

            // Lock gives access to BackBuffer. The GDI+ Bitmap wraps that same memory with the
            // matching stride and premultiplied ARGB format, so drawing on it writes straight into
            // the WPF bitmap.
            wb.Lock();
            try
            {
                // The GDI+ objects are disposed once drawn, so a redraw leaks no handles.
                using (var bitmap = new System.Drawing.Bitmap(
                                  wb.PixelWidth, wb.PixelHeight, wb.BackBufferStride,
                                  System.Drawing.Imaging.PixelFormat.Format32bppPArgb,
                                  wb.BackBuffer))
                using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bitmap))
                {
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

                    if (filled)
                    {
                        using (var brush = new System.Drawing.SolidBrush(
                                ColorUtilities.MediaColorToDrawingColor(col)
                                ))
                            g.FillEllipse(brush, 0, 0, w - 1, h - 1);
                    }
                    else
                    {
                        // The outline rectangle is inset by one pixel and drawn with a 2-pixel pen
                        // centred on the path, so the stroke spans 0 to w and stays inside the
                        // bitmap.
                        using (var pen = new System.Drawing.Pen(
                                ColorUtilities.MediaColorToDrawingColor(col), 2.0f
                                ))
                            g.DrawEllipse(pen, 1, 1, w - 2, h - 2);
                    }
                }

                // Marking the whole area dirty makes WPF show the new pixels once the bitmap is
                // unlocked.
                wb.AddDirtyRect(
                    new Int32Rect(
                        0, 0,
                        w, h));
            }
            finally
            {
                // Runs even if drawing throws, so the bitmap is never left locked.
                wb.Unlock();
            }

            icon.Source = wb;
        }
    }
}
