/*
 * Declares the user32, gdi32 and kernel32 functions used to copy screen pixels, read the cursor
 * and find the window under a point.
 */
using System;
using System.Runtime.InteropServices;

namespace BelraRio.Media
{
    /// <summary>
    /// The desktop's methods as Windows gives them. Compiled on Windows only.
    /// </summary>
    internal static partial class Win32
    {
        [DllImport("user32.dll")]
        public static extern int GetSystemMetrics(int index);

        /// <summary>
        /// Each DC from GetDC is returned with ReleaseDC for the same window.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern IntPtr GetDC(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        [DllImport("user32.dll")]
        public static extern IntPtr GetDesktopWindow();

        /// <summary>
        /// A memory DC from CreateCompatibleDC is freed with DeleteDC, and a bitmap from
        /// CreateCompatibleBitmap with DeleteObject.
        /// </summary>
        [DllImport("gdi32.dll")]
        public static extern IntPtr CreateCompatibleDC(IntPtr hdc);

        [DllImport("gdi32.dll")]
        public static extern IntPtr CreateCompatibleBitmap(IntPtr hdc, int width, int height);

        /// <summary>
        /// Returns the object it replaced, which is selected back before the bitmap is deleted.
        /// </summary>
        [DllImport("gdi32.dll")]
        public static extern IntPtr SelectObject(IntPtr hdc, IntPtr obj);

        /// <summary>
        /// rop takes a TernaryRasterOperations value, such as SRCCOPY, optionally ORed with
        /// CAPTUREBLT.
        /// </summary>
        [DllImport("gdi32.dll")]
        public static extern bool BitBlt(IntPtr hdcDest, int xDest, int yDest, int width, int height, IntPtr hdcSrc, int xSrc, int ySrc, int rop);

        [DllImport("gdi32.dll")]
        public static extern bool DeleteDC(IntPtr hdc);

        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr obj);

        /// <summary>
        /// cbSize is set to the structure's size before the call.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool GetCursorInfo(out CURSORINFO pci);

        [DllImport("user32.dll")]
        public static extern int CopyIcon(int hIcon);

        [DllImport("user32.dll")]
        public static extern bool DestroyIcon(int hIcon);

        [DllImport("user32.dll")]
        public static extern IntPtr WindowFromPoint(POINT point);

        /// <summary>
        /// info.cbSize holds the size of WINDOWINFO on entry.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool GetWindowInfo(IntPtr hwnd, ref WINDOWINFO info);

        /// <summary>
        /// Exposes RtlMoveMemory under the name CopyMemory.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "RtlMoveMemory")]
        public static extern void CopyMemory(IntPtr destination, IntPtr source, int length);
    }
}
