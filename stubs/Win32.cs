// Stand-in for the Windows desktop (user32, gdi32, kernel32), compiled where the build is not on Windows.
// It gives the Win32 methods bodies over a 1024x768 screen holding two top-level windows drawn in plain
// colours, with no mouse pointer. GDI bitmaps are libgdiplus bitmaps, so that Image.FromHbitmap under
// Mono takes them.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace BelraRio.Media
{
    internal static partial class Win32
    {
        private const int ScreenWidth = 1024;
        private const int ScreenHeight = 768;

        /// <summary>
        /// Window 2, window 1 beneath it, then the desktop window: topmost first, each with its
        /// rectangle and its colour as ARGB.
        /// </summary>
        private static readonly IntPtr[] windowHandles = { new IntPtr(0x20002), new IntPtr(0x20001), new IntPtr(0x10010) };
        private static readonly Rectangle[] windowRects =
        {
            Rectangle.FromLTRB(300, 200, 600, 500),
            Rectangle.FromLTRB(100, 100, 900, 700),
            new Rectangle(0, 0, ScreenWidth, ScreenHeight)
        };
        private static readonly int[] windowColors = { unchecked((int)0xFF2040C0), unchecked((int)0xFFE0E0E0), unchecked((int)0xFF008080) };

        private static readonly object sync = new object();
        /// <summary>
        /// Each live DC with the object selected into it, and the live bitmaps.
        /// </summary>
        private static readonly Dictionary<IntPtr, IntPtr> deviceContexts = new Dictionary<IntPtr, IntPtr>();
        private static readonly HashSet<IntPtr> bitmaps = new HashSet<IntPtr>();
        private static int lastHandle = 0x30000;

        public static int GetSystemMetrics(int index)
        {
            return index == 0 ? ScreenWidth : index == 1 ? ScreenHeight : 0;
        }

        public static IntPtr GetDesktopWindow()
        {
            return windowHandles[2];
        }

        public static IntPtr WindowFromPoint(POINT point)
        {
            int i = WindowAt(point.x, point.y);
            return i < 0 ? IntPtr.Zero : windowHandles[i];
        }

        /// <summary>
        /// The index of the topmost window that holds the point: the desktop's for a point on the
        /// screen outside both windows, -1 for a point off the screen.
        /// </summary>
        private static int WindowAt(int x, int y)
        {
            for (int i = 0; i < windowRects.Length; i++)
            {
                if (windowRects[i].Contains(x, y))
                    return i;
            }
            return -1;
        }

        public static bool GetWindowInfo(IntPtr hwnd, ref WINDOWINFO info)
        {
            int i = Array.IndexOf(windowHandles, hwnd);
            if (i < 0)
                return false;
            Rectangle r = windowRects[i];
            info.rcWindow = new RECT { left = r.Left, top = r.Top, right = r.Right, bottom = r.Bottom };
            return true;
        }

        public static IntPtr GetDC(IntPtr hWnd)
        {
            return CreateCompatibleDC(IntPtr.Zero);
        }

        public static int ReleaseDC(IntPtr hWnd, IntPtr hDC)
        {
            return DeleteDC(hDC) ? 1 : 0;
        }

        public static IntPtr CreateCompatibleDC(IntPtr hdc)
        {
            lock (sync)
            {
                IntPtr dc = new IntPtr(++lastHandle);
                deviceContexts.Add(dc, IntPtr.Zero);
                return dc;
            }
        }

        public static bool DeleteDC(IntPtr hdc)
        {
            lock (sync)
                return deviceContexts.Remove(hdc);
        }

        public static IntPtr CreateCompatibleBitmap(IntPtr hdc, int width, int height)
        {
            if (width <= 0 || height <= 0)
                return IntPtr.Zero;
            // A screen-compatible bitmap has no alpha channel, as on a 32-bit Windows desktop.
            using (Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format32bppRgb))
            {
                IntPtr hBitmap = bitmap.GetHbitmap();
                lock (sync)
                    bitmaps.Add(hBitmap);
                return hBitmap;
            }
        }

        public static IntPtr SelectObject(IntPtr hdc, IntPtr obj)
        {
            lock (sync)
            {
                IntPtr old;
                if (!deviceContexts.TryGetValue(hdc, out old))
                    return IntPtr.Zero;
                deviceContexts[hdc] = obj;
                return old;
            }
        }

        public static bool DeleteObject(IntPtr obj)
        {
            lock (sync)
            {
                if (!bitmaps.Remove(obj))
                    return false;
            }
            return GdipDisposeImage(obj) == 0;
        }

        /// <summary>
        /// Paints the screen from (xSrc, ySrc) into the bitmap selected into hdcDest.
        /// </summary>
        public static bool BitBlt(IntPtr hdcDest, int xDest, int yDest, int width, int height, IntPtr hdcSrc, int xSrc, int ySrc, int rop)
        {
            IntPtr hBitmap;
            lock (sync)
            {
                if (!deviceContexts.TryGetValue(hdcDest, out hBitmap) || !bitmaps.Contains(hBitmap))
                    return false;
            }

            Rectangle rect = new Rectangle(xDest, yDest, width, height);
            BitmapData data = new BitmapData();
            if (GdipBitmapLockBits(hBitmap, ref rect, ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb, data) != 0)
                return false;
            int[] row = new int[width];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int i = WindowAt(xSrc + x, ySrc + y);
                    row[x] = i < 0 ? unchecked((int)0xFF000000) : windowColors[i];
                }
                Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, width);
            }
            return GdipBitmapUnlockBits(hBitmap, data) == 0;
        }

        /// <summary>
        /// No mouse pointer is shown: hCursor stays 0.
        /// </summary>
        public static bool GetCursorInfo(out CURSORINFO pci)
        {
            pci = new CURSORINFO();
            pci.cbSize = Marshal.SizeOf(pci);
            return true;
        }

        public static int CopyIcon(int hIcon)
        {
            return 0;
        }

        public static bool DestroyIcon(int hIcon)
        {
            return false;
        }

        public static void CopyMemory(IntPtr destination, IntPtr source, int length)
        {
            byte[] bytes = new byte[length];
            Marshal.Copy(source, bytes, 0, length);
            Marshal.Copy(bytes, 0, destination, length);
        }

        [DllImport("gdiplus")]
        private static extern int GdipBitmapLockBits(IntPtr bitmap, ref Rectangle rect, ImageLockMode flags, PixelFormat format, [In, Out] BitmapData data);

        [DllImport("gdiplus")]
        private static extern int GdipBitmapUnlockBits(IntPtr bitmap, [In, Out] BitmapData data);

        [DllImport("gdiplus")]
        private static extern int GdipDisposeImage(IntPtr image);
    }
}
