using System;
using System.Runtime.InteropServices;

namespace BelraRio.Media
{
    /// <summary>
    /// The Win32 types that the screen capture uses. The methods are declared in Win32.Windows.cs
    /// on Windows; elsewhere the desktop stand-in in stubs/ gives them their bodies.
    /// </summary>
    internal static partial class Win32
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct SIZE
        {
            public int cx;
            public int cy;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct POINT
        {
            public int x;
            public int y;

            public POINT(int x, int y)
            {
                this.x = x;
                this.y = y;
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int left;
            public int top;
            public int right;
            public int bottom;
        }

        /// <summary>
        /// cbSize holds the structure's size in bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct WINDOWINFO
        {
            public uint cbSize;
            public RECT rcWindow;
            public RECT rcClient;
            public uint dwStyle;
            public uint dwExStyle;
            public uint dwWindowStatus;
            public uint cxWindowBorders;
            public uint cyWindowBorders;
            public ushort atomWindowType;
            public ushort wCreatorVersion;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CURSORINFO
        {
            public int cbSize;
            public int flags;
            public int hCursor;
            public POINT curPos;
        }

        public enum TernaryRasterOperations
        {
            SRCCOPY = 0x00CC0020,
            CAPTUREBLT = 0x40000000
        }
    }
}
