/*
 * Saves and restores a window's position and size as an XML string by round-tripping the Win32
 * WINDOWPLACEMENT structure through XmlSerializer. GetPlacement asks user32 for the current
 * placement and serializes it. SetPlacement deserializes such a string, resets the fields that
 * Win32 checks, and applies the result. RECT and POINT use sequential layout to match the native
 * structures.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using System.Xml;
using System.Xml.Serialization;

namespace MuteApp
{

    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;

        public RECT(int left, int top, int right, int bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }
    }

    [Serializable]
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

    public static class WindowPlacement
    {
        static Encoding encoding = new UTF8Encoding();
        /// <summary>
        /// Built once and reused, because constructing an XmlSerializer for a type generates
        /// serialization code.
        /// </summary>
        static XmlSerializer serializer = new XmlSerializer(typeof(WINDOWPLACEMENT));

        const int SW_SHOWNORMAL = 1;
        const int SW_SHOWMINIMIZED = 2;

        [DllImport("user32.dll")]
        private static extern bool SetWindowPlacement(IntPtr hWnd, [In] ref WINDOWPLACEMENT lpwndpl);

        [DllImport("user32.dll")]
        private static extern bool GetWindowPlacement(IntPtr hWnd, out WINDOWPLACEMENT lpwndpl);

        public static void SetPlacement(IntPtr windowHandle, string placementXml)
        {
            if (string.IsNullOrEmpty(placementXml))
            {
                return;
            }

            byte[] xmlBytes = encoding.GetBytes(placementXml);

            // XmlSerializer reports malformed XML as InvalidOperationException, which the catch
            // below ignores, so the window stays where it is; other exception types still
            // propagate.
            try
            {
                WINDOWPLACEMENT placement;
                using (MemoryStream memoryStream = new MemoryStream(xmlBytes))
                {
                    placement = (WINDOWPLACEMENT)serializer.Deserialize(memoryStream);
                }

                // Win32 requires length to equal the structure size, so it is set here rather than
                // taken from the XML.
                placement.length = Marshal.SizeOf(typeof(WINDOWPLACEMENT));
                placement.flags = 0;
                // A saved minimized state (2) is restored as normal (1) so the window does not
                // reopen minimized; every other show state passes through unchanged.
                placement.showCmd = (placement.showCmd == SW_SHOWMINIMIZED ? SW_SHOWNORMAL : placement.showCmd);
                SetWindowPlacement(windowHandle, ref placement);
            }
            catch (InvalidOperationException)
            {
                // Parsing placement XML failed. Fail silently.
            }
        }

        public static string GetPlacement(IntPtr windowHandle)
        {
            WINDOWPLACEMENT placement = new WINDOWPLACEMENT();
            GetWindowPlacement(windowHandle, out placement);

            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (XmlTextWriter xmlTextWriter = new XmlTextWriter(memoryStream, Encoding.UTF8))
                {
                    serializer.Serialize(xmlTextWriter, placement);
                    byte[] xmlBytes = memoryStream.ToArray();
                    return encoding.GetString(xmlBytes);
                }
            }
        }
    }
}
