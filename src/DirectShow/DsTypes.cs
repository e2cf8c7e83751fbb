/*
 * Defines the managed layouts of the DirectShow structures and the GUIDs that name device
 * categories, media types, subtypes and format types. AMMediaType, DsLong and DsGuid are
 * sequential classes, so the marshaler passes them by pointer and passes null as NULL.
 * BitmapInfoHeader and VideoInfoHeader are structs laid out field for field like their native
 * counterparts.
 */
using System;
using System.Runtime.InteropServices;

namespace BelraRio.Media.DirectShow
{
    /// <summary>
    /// AM_MEDIA_TYPE: a stream's major type, subtype and format block.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class AMMediaType
    {
        /// <summary>
        /// Fields mirror AM_MEDIA_TYPE in order; reordering them breaks every call that passes this
        /// type.
        /// </summary>
        public Guid majorType;
        public Guid subType;
        /// <summary>
        /// Each bool marshals as a 4-byte Win32 BOOL.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)]
        public bool fixedSizeSamples;
        [MarshalAs(UnmanagedType.Bool)]
        public bool temporalCompression;
        public int sampleSize;
        public Guid formatType;
        public IntPtr unkPtr;
        /// <summary>
        /// formatSize counts the bytes at formatPtr and is zeroed with it, so the two stay
        /// consistent.
        /// </summary>
        public int formatSize;
        public IntPtr formatPtr;

        /// <summary>
        /// Frees the format block and releases unkPtr; the media type itself stays usable.
        /// </summary>
        public static void Free(AMMediaType mediaType)
        {
            // Each pointer is cleared after it is freed, so a second Free on the same object does
            // nothing.
            if (mediaType.formatPtr != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(mediaType.formatPtr);
                mediaType.formatPtr = IntPtr.Zero;
                mediaType.formatSize = 0;
            }
            if (mediaType.unkPtr != IntPtr.Zero)
            {
                Marshal.Release(mediaType.unkPtr);
                mediaType.unkPtr = IntPtr.Zero;
            }
        }
    }

    /// <summary>
    /// A REFERENCE_TIME (100-nanosecond units) passed by pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class DsLong
    {
        /// <summary>
        /// value is the only field, so the class lays out exactly as a 64-bit integer.
        /// </summary>
        private long value;

        public DsLong(long value)
        {
            this.value = value;
        }

        public static implicit operator long(DsLong l)
        {
            return l.value;
        }

        /// <summary>
        /// Lets callers pass a plain long, such as 0, where a DsLong is expected.
        /// </summary>
        public static implicit operator DsLong(long l)
        {
            return new DsLong(l);
        }
    }

    /// <summary>
    /// A GUID passed by pointer, so that null passes as NULL.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class DsGuid
    {
        private Guid guid;

        public DsGuid(Guid guid)
        {
            this.guid = guid;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BitmapInfoHeader
    {
        /// <summary>
        /// Size holds the structure's byte count, 40 for this layout.
        /// </summary>
        public int Size;
        public int Width;
        /// <summary>
        /// Negative for a top-down bitmap, positive for bottom-up.
        /// </summary>
        public int Height;
        public short Planes;
        public short BitCount;
        public int Compression;
        public int ImageSize;
        public int XPelsPerMeter;
        public int YPelsPerMeter;
        public int ClrUsed;
        public int ClrImportant;
    }

    /// <summary>
    /// The VideoInfo format block of a video media type.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct VideoInfoHeader
    {
        public Win32.RECT SrcRect;
        public Win32.RECT TargetRect;
        public int BitRate;
        public int BitErrorRate;
        /// <summary>
        /// In 100-nanosecond units: 333333 is about 30 frames a second.
        /// </summary>
        public long AvgTimePerFrame;
        public BitmapInfoHeader BmiHeader;
    }

    public enum PinDirection
    {
        /// <summary>
        /// Input is 0 and Output is 1, as the native enumeration numbers them.
        /// </summary>
        Input,
        Output
    }

    public enum CDef
    {
        None = 0
    }

    public static class FilterCategory
    {
        public static readonly Guid AudioInputDevice = new Guid("33D9A762-90C8-11d0-BD43-00A0C911CE86");
        public static readonly Guid VideoInputDevice = new Guid("860BB310-5D01-11d0-BD3B-00A0C911CE86");
        public static readonly Guid AudioCompressorCategory = new Guid("33D9A761-90C8-11d0-BD43-00A0C911CE86");
        public static readonly Guid VideoCompressorCategory = new Guid("33D9A760-90C8-11d0-BD43-00A0C911CE86");
    }

    public static class MediaType
    {
        public static readonly Guid Video = new Guid("73646976-0000-0010-8000-00AA00389B71");
        public static readonly Guid Audio = new Guid("73647561-0000-0010-8000-00AA00389B71");
    }

    public static class MediaSubTypes
    {
        public static readonly Guid Avi = new Guid("e436eb88-524f-11ce-9f53-0020af0ba770");
        public static readonly Guid RGB24 = new Guid("e436eb7d-524f-11ce-9f53-0020af0ba770");
        public static readonly Guid PCM = new Guid("00000001-0000-0010-8000-00AA00389B71");
    }

    public static class FormatType
    {
        public static readonly Guid VideoInfo = new Guid("05589f80-c356-11ce-bf01-00aa0055595a");
        public static readonly Guid WaveEx = new Guid("05589f81-c356-11ce-bf01-00aa0055595a");
    }
}
