namespace BelraRio.Media
{
    using System;
    using BelraRio.Framework;

    /// <summary>
    /// The media service as a host sees it; the add-in registered as "Service.Media" implements it.
    /// </summary>
    public interface IMediaService : IDisposable
    {
        void Initialize(IAppService appService);

        MediaConfig Config { get; set; }

        MediaDevice[] GetDevices(MediaDeviceType type);

        void Start();

        void Stop();

        void Close();

        void OnUpdated(object sender, EventArgs e);

        event EventHandler Updated;

        event EventHandler<VideoCapturedEventArgs> VideoCaptured;

        event EventHandler<AudioCapturedEventArgs> AudioCaptured;
    }

    public enum MediaDeviceType
    {
        AudioSource,
        AudioCompressor,
        VideoSource,
        VideoCompressor
    }
}
