namespace BelraRio.Media
{
    using System;

    /// <summary>
    /// The devices and format of one stream of a MediaConfig.
    /// </summary>
    public class DeviceConfig<T>
    {
        public DeviceConfig(MediaDevice source, MediaDevice compressor, T format, int index)
        {
            Source = source;
            Compressor = compressor;
            Format = format;
            Index = index;
        }

        public MediaDevice Source { get; set; }
        public MediaDevice Compressor { get; set; }
        public T Format { get; set; }
        public int Index { get; set; }
    }

    /// <summary>
    /// One captured frame: its time stamp in 100-nanosecond units, its bytes and its format.
    /// </summary>
    public class VideoClip
    {
        public VideoClip(long timestamp, byte[] data, VideoFormat format)
        {
            Timestamp = timestamp;
            Data = data;
            Format = format;
        }

        public long Timestamp { get; private set; }
        public byte[] Data { get; private set; }
        public VideoFormat Format { get; private set; }
    }

    /// <summary>
    /// One captured sound buffer and its time stamp in 100-nanosecond units.
    /// </summary>
    public class AudioClip
    {
        public byte[] Data { get; set; }
        public long Timestamp { get; set; }
    }

    public class VideoCapturedEventArgs : EventArgs
    {
        public VideoCapturedEventArgs(VideoClip clip)
        {
            Clip = clip;
        }

        public VideoClip Clip { get; private set; }
    }

    public class AudioCapturedEventArgs : EventArgs
    {
        public AudioCapturedEventArgs(AudioClip clip)
        {
            Clip = clip;
        }

        public AudioClip Clip { get; private set; }
    }
}
