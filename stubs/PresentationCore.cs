// Stand-in for WPF's PresentationCore, compiled where the build is not on Windows: the pixel format that
// VideoFormat carries. Nothing reads it.
namespace System.Windows.Media
{
    public struct PixelFormat
    {
    }

    public static class PixelFormats
    {
        public static PixelFormat Rgb24
        {
            get { return new PixelFormat(); }
        }
    }
}
