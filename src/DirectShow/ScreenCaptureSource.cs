/*
 * Supplies screen frames to a DirectShow image source filter through a callback. SetMediaType
 * first declares the frame format to the filter's pin, and SampleCallback then fills each sample
 * the filter hands over with a snapshot of Rect taken from the desktop. Both methods read Rect and
 * frameDuration, so Rect must stay the same between the two or the copied size and the declared
 * format would differ. frameNumber is kept across callbacks and drives the timestamps.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Runtime.ConstrainedExecution;
using System.Security;
using BelraRio.Utilities;

namespace BelraRio.Media.DirectShow
{
    internal class ScreenCaptureSource : IPEBImageSampleCB, IDisposable
    {
        #region Constant and Data Members
        protected const long UNIT = 60000000;
        protected int frameNumber = 0;
        private long frameDuration;

        private const int BPP = 24;
        private int screenWidth;
        private int screenHeight;
        #endregion

        #region Constructors and Destructor
        public ScreenCaptureSource()
        {
            // Frame length in DirectShow reference time, which counts 100-nanosecond units:
            // 1,250,000 units is 0.125 s, or 8 frames per second.
            frameDuration = 1250000;

            //全螢幕範圍
            screenWidth = Win32.GetSystemMetrics(0);
            screenHeight = Win32.GetSystemMetrics(1);

            Rect = new Rectangle(0, 0, screenWidth, screenHeight);
        }
        #endregion

        #region Public Properties
        public Rectangle Rect { get; set; }
        #endregion

        #region Public Methods
        /// <summary>
        /// Always returns 0 and always releases the sample, even when a step throws. A sample with
        /// a null buffer pointer is released untouched and leaves frameNumber as it was.
        /// </summary>
        public int SampleCallback(IMediaSample sample)
        {
            try
            {
                IntPtr pBuffer;
                Helper.COMThrow(sample.GetPointer(out pBuffer));

                //frame 在對個監控螢幕中，可能是未指定(NULL)
                if (pBuffer != IntPtr.Zero)
                {
                    Helper.COMThrow(sample.SetSyncPoint(true));

                    // Timestamps come from the frame count, not the clock: frame 3 spans 3 ×
                    // 1,250,000 = 3,750,000 up to 5,000,000.
                    DsLong rtStart = new DsLong(frameNumber * frameDuration);
                    DsLong rtEnd = rtStart + frameDuration;
                    Helper.COMThrow(sample.SetTime(rtStart, rtEnd));

                    int size = 0;
                    using (Bitmap bmp = MediaHelper.GetDesktopImage())
                    {
                        BitmapData bmpData = bmp.LockBits(Rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                        try
                        {
                            //argb占用四個bytes(BPP=32)
                            size = Rect.Width * Rect.Height * 4;

                            // Copies width × height × 4 bytes from the locked rows in one block; a
                            // 1920 × 1080 region gives 8,294,400 bytes.
                            Win32.CopyMemory(pBuffer, bmpData.Scan0, size);
                        }
                        finally
                        {
                            bmp.UnlockBits(bmpData);
                        }
                    }
                    sample.SetActualDataLength(size);
                    if (size > 0)
                        frameNumber++;
                }
            }
            finally
            {
                Helper.COMRelease(sample);
            }

            return 0;
        }

        public void SetMediaType(IPEBImageSampleConfig psc)
        {
            BitmapInfoHeader bmi = new BitmapInfoHeader();
            bmi.Size = Marshal.SizeOf(typeof(BitmapInfoHeader));

            bmi.Width = Rect.Width;
            // A negative height marks the bitmap as top-down, so the first row in the buffer is
            // the top of the captured region, the order in which the locked rows are copied.
            bmi.Height = -Rect.Height;
            bmi.Planes = 1;
            bmi.BitCount = 32;
            bmi.Compression = 0;
            // Uses the positive height, giving the same byte count that SampleCallback copies.
            bmi.ImageSize = bmi.BitCount / 8 * bmi.Width * Rect.Height;
            bmi.XPelsPerMeter = 0;
            bmi.YPelsPerMeter = 0;
            bmi.ClrUsed = 0;
            bmi.ClrImportant = 0;

            Helper.COMThrow(psc.SetMediaTypeFromBitmap(ref bmi, frameDuration));
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        #region Private Methods

        private bool disposed = false;

        /// <summary>
        /// Only sets the disposed flag, and repeated calls do nothing more.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                this.disposed = true;
            }
        }

        #endregion
    }
}
