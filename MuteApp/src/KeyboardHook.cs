/*
 * Declares a combinable set of hotkey modifier flags and the fixed list of light actions a hotkey
 * can trigger.
 */
using System;

namespace MuteApp
{
    /// <summary>
    /// The KeyModifier class definition.
    /// </summary>
    [Flags]
    public enum KeyModifier
    {
        /// <summary>
        /// The values are bit flags, so they combine with bitwise OR; for example, Ctrl | Shift
        /// gives 0x0006.
        /// </summary>
        None = 0x0000,
        Alt = 0x0001,
        Ctrl = 0x0002,
        NoRepeat = 0x4000,
        Shift = 0x0004,
        Win = 0x0008,
    }

    public enum LuxHotKeyAction
    {
        SolidColorRed,
        SolidColorGreen,
        SolidColorBlue,
        SolidColorYellow,
        SolidColorCyan,
        SolidColorMagenta,
        SolidColorCustom,
        SolidColorOff,
        OpenLuxafor
    };
}
