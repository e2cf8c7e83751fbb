using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace BelraRio.Media
{
    /// <summary>    
    /// 抓圖工具類    
    /// </summary>    
    static class MediaHelper
    {
        #region  獲桌面影象
        /// <summary>
        /// 獲取帶有光標的桌面圖像 
        /// </summary>
        /// <returns>全屏截圖</returns>
        public static Bitmap GetDesktopImage()
        {
            return GetDesktopImage(true);
        }
        /// <summary>    
        /// 按桌面尺寸獲取桌面影象，並可指定光標是否在影象中    
        /// </summary> 
        /// <param name="drawCursor">是否繪製光標</param>
        /// <returns>全屏截圖</returns>
        public static Bitmap GetDesktopImage(bool drawCursor)
        {
            // These metrics give the primary monitor's size, so the full-screen capture starts at
            // 0,0 and covers only that monitor.
            const int SM_CXSCREEN = 0;
            const int SM_CYSCREEN = 1;
            Win32.SIZE size;
            size.cx = Win32.GetSystemMetrics(SM_CXSCREEN);
            size.cy = Win32.GetSystemMetrics(SM_CYSCREEN);
            return GetDesktopImage(0, 0, size.cx, size.cy, drawCursor);
        }
        /// <summary>    
        /// 按指定區域獲取帶有光標的桌面影象    
        /// </summary>    
        /// <param name="x">獲取圖像開始x座標位置</param>    
        /// <param name="y">獲取圖像開始y座標位置</param>   
        /// <param name="width">獲取圖像的寬度</param>   
        /// <param name="height">獲取圖像的高度</param>   
        /// <returns>指定區域內的桌面截圖</returns>
        public static Bitmap GetDesktopImage(int x, int y, int width, int height)
        {
            return GetDesktopImage(x, y, width, height, true);
        }
        /// <summary>    
        /// 按指定區域獲取桌面影象，並可指定光標是否在影象中    
        /// </summary>    
        /// <param name="x">獲取圖像開始x座標位置</param>    
        /// <param name="y">獲取圖像開始y座標位置</param>   
        /// <param name="width">獲取圖像的寬度</param>   
        /// <param name="height">獲取圖像的高度</param>
        /// <param name="drawCursor">是否繪製光標</param>
        /// <returns>指定區域內的桌面截圖</returns>
        public static Bitmap GetDesktopImage(int x, int y, int width, int height, bool drawCursor)
        {
            IntPtr hBitmap;
            #region 位塊轉換操作
            IntPtr srcHdc = Win32.GetDC(Win32.GetDesktopWindow());//獲取指定窗口DC    
            IntPtr dstHdc = Win32.CreateCompatibleDC(srcHdc);//獲取兼容硬件相同屬性內存DC   
            hBitmap = Win32.CreateCompatibleBitmap(srcHdc, width, height);//創建一個與指定屬性硬件兼容的位圖    
            #endregion
            Bitmap resultImage = null;
            // A zero handle means the bitmap could not be created, for example with a zero width
            // or height, and the caller gets null.
            if (hBitmap != IntPtr.Zero)
            {
                IntPtr hOld = Win32.SelectObject(dstHdc, hBitmap);//調入內存DC並獲取原DC    
                //位塊轉移，將橋接值拷貝進目標橋接內    
                Win32.BitBlt(dstHdc, 0, 0, width, height, srcHdc, x, y, (int)(Win32.TernaryRasterOperations.SRCCOPY | Win32.TernaryRasterOperations.CAPTUREBLT));
                // Selecting the original object back detaches hBitmap from the memory DC, so it
                // can be deleted further down.
                Win32.SelectObject(dstHdc, hOld);//還原原先內存DC    
                // Image.FromHbitmap copies the pixels into a new GDI+ bitmap, so deleting hBitmap
                // afterwards leaves the returned image intact.
                resultImage = Image.FromHbitmap(hBitmap);//設置橋接內影象    
                if (drawCursor)
                {
                    DrawCursor(resultImage, x, y);
                }
                 //刪除內存DC    
                Win32.DeleteDC(dstHdc);
                //釋放橋接操作    
                Win32.ReleaseDC(Win32.GetDesktopWindow(), srcHdc);
                //刪除內存橋接
                Win32.DeleteObject(hBitmap);
                GC.Collect();//釋放資源
                return resultImage;
            }
            else
            {
                Win32.DeleteDC(dstHdc);
                Win32.ReleaseDC(Win32.GetDesktopWindow(), srcHdc);
                return resultImage;
            }
        }
        #endregion

        #region 圖像中繪出光標方法
        /// <summary>    
        /// 在指定橋接內畫與桌面光標相同的光標    
        /// </summary>    
        /// <param name="bmp">桌面截圖橋接</param>
        /// <param name="x">The screen x of the image's left edge.</param>
        /// <param name="y">The screen y of the image's top edge.</param>
        private static void DrawCursor(Bitmap bmp, int x, int y)
        {
            //獲取光標形狀    
            Win32.CURSORINFO pci;
            pci = new Win32.CURSORINFO();
            // GetCursorInfo expects cbSize to hold the structure size before the call.
            pci.cbSize = Marshal.SizeOf(pci);
            Win32.GetCursorInfo(out pci);
            // A zero handle means no cursor is shown, so nothing is drawn.
            if (pci.hCursor != 0)
            {
                // The cursor handle is copied so that the Icon wraps a handle of our own, which
                // DestroyIcon releases once the using blocks end.
                int num = Win32.CopyIcon(pci.hCursor);
                using (Icon ico = Icon.FromHandle(new IntPtr(num)))
                {
                    using (var cursorBmp = ico.ToBitmap())
                    {
                        using (Graphics g = Graphics.FromImage(bmp))
                        {
                            // The position comes from GetCursorInfo in screen coordinates; less the
                            // image's origin, it is drawn as the top-left corner of the cursor image.
                            g.DrawImage(cursorBmp, new Point(pci.curPos.x - x, pci.curPos.y - y));
                        }
                    }
                }
                Win32.DestroyIcon(num);
            }
        }
        #endregion
    }
}
