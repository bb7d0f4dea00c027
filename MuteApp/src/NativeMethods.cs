/*
 * Declares plain structs laid out for Win32 interop: a window placement record and the
 * last-input-time record.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows.Interop;

namespace MuteApp
{
    /// <summary>
    /// http://msdn.microsoft.com/en-us/library/windows/desktop/ms646302(v=vs.85).aspx
    /// </summary>
    [Serializable]
    public struct WINDOWPLACEMENT
    {
        /// <summary>
        /// Win32 expects length to hold the size of this struct before the struct is passed to the
        /// window placement calls.
        /// </summary>
        public int length;
        public int flags;
        public int showCmd;
        public POINT minPosition;
        public POINT maxPosition;
        public RECT normalPosition;
    }

    /// <summary>
    /// Sequential layout keeps the fields in declared order, which the native call relies on when
    /// it fills the struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct LASTINPUTINFO
    {
        /// <summary>
        /// Must be set to the struct's byte size before the struct is passed to GetLastInputInfo.
        /// </summary>
        public uint cbSize;

        public uint dwTime;
    }
}
