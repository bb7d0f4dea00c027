using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows.Interop;

namespace MuteApp
{
    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        public int X;
        public int Y;

        public POINT(int x, int y)
        {
            X = x;
            Y = y;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left;        // x position of upper-left corner
        public int Top;         // y position of upper-left corner
        public int Right;       // x position of lower-right corner
        public int Bottom;      // y position of lower-right corner
    }

    /// <summary>
    /// http://msdn.microsoft.com/en-us/library/windows/desktop/ms646302(v=vs.85).aspx
    /// </summary>
    [Serializable]
    public struct WINDOWPLACEMENT
    {
        /// <summary>
        /// Must hold the struct size before the struct is passed to Win32.
        /// </summary>
        public int length;
        public int flags;
        public int showCmd;
        public POINT minPosition;
        public POINT maxPosition;
        public RECT normalPosition;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct LASTINPUTINFO
    {
        /// <summary>
        /// Must be set to the struct size (8 bytes) before the call; dwTime is the millisecond tick
        /// count of the last input.
        /// </summary>
        public uint cbSize;

        public uint dwTime;
    }
}
