/*
 * Defines the two color-slider modes and the delegate shapes used to pass a chosen color,
 * optionally with an active flag.
 */
using System.Windows.Media;

namespace MuteApp
{
    public enum ColorSliderModes
    {
        Spectrum,
        Brightness
    }

    internal delegate void ColorEventHandler(Color col);
    internal delegate void LuxCustomColorMediatorColorEventHandler(Color col, bool isActive);
}
