/*
 * Value types describing capture formats: video by pixel format and frame size, audio by channel
 * count, sampling rate and bits per sample.
 */
namespace BelraRio.Media
{
    using System.Windows.Media;

    public struct VideoFormat
    {
        /// <summary>
        /// Set only by the constructor; nothing in the struct exposes it.
        /// </summary>
        private PixelFormat Pixel;
        public VideoFormat(PixelFormat pixel, int width, int height)
        {
            this.Pixel = pixel;
            this.Width = width;
            this.Height = height;
        }

        public int Width { get; set; }
        public int Height { get; set; }
    }

    public struct AudioFormat
    {
        /// <summary>
        /// Initialize passes 2, 44100 and 16, in that order.
        /// </summary>
        public AudioFormat(int channels, int samplingRate, uint bitsPerSampleUnit)
        {
            this.Channels = channels;
            this.SamplingRate = samplingRate;
            this.BitsPerSampleUnit = bitsPerSampleUnit;
        }

        public int Channels { get; set; }
        public int SamplingRate { get; set; }
        public uint BitsPerSampleUnit { get; set; }
    }
}
