/*
 * Builds and runs a DirectShow capture graph that writes an AVI file while tapping samples through
 * sample grabbers. Start creates a filter graph and a capture graph builder, asks for the AVI mux,
 * then ConnectVideo and ConnectAudio each add a grabber, a source and an optional compressor and
 * render them into the mux. Each grabbed buffer is wrapped as a VideoClip or AudioClip stamped
 * with its time in ticks and raised through VideoCaptured or AudioCaptured. Pause, Resume and Stop
 * drive the graph as IMediaControl, so they need a prior Start.
 */
namespace BelraRio.Media
{
    using BelraRio.Media.DirectShow;
    using BelraRio.Utilities;
    using System;
    using System.Drawing;
    using System.Windows.Media;

    internal class Vidicon : IDisposable
    {        
        private bool disposed = false;
        /// <summary>
        /// Set by Start and cleared by Stop; a second Start without a Stop in between throws.
        /// </summary>
        private bool isStarted = false;

        /// <summary>
        /// Created by each Start and kept after Stop; only ReleaseGraph frees it.
        /// </summary>
        private IGraphBuilder graphBuilder;
        private ISampleGrabber videoGrabber;
        private ISampleGrabber audioGrabber;
        private SampleGrabberCallback videoGrabberCallback;
        private SampleGrabberCallback audioGrabberCallback;
        /// <summary>
        /// Used by ConnectPins, which is only valid inside Start, because Start releases this
        /// builder in its finally block.
        /// </summary>
        private ICaptureGraphBuilder2 captureGraphBuilder;
        /// <summary>
        /// Taken from the video source's caps when video is connected, and used to size every
        /// VideoClip.
        /// </summary>
        private Size MediaSize;

        public Vidicon()
        {
        }

        public VideoDevice VideoSource { get; set; }

        public AudioInputDevice AudioSource { get; set; }

        public VideoCompressor VideoCompressor { get; set; }

        public AudioCompressor AudioCompressor { get; set; }

        public string OutputFileName { get; set; }               

        public event EventHandler<VideoCapturedEventArgs> VideoCaptured;

        public event EventHandler<AudioCapturedEventArgs> AudioCaptured;

        public void Pause()
        {
            ((IMediaControl)this.graphBuilder).Pause();
        }

        public void Resume()
        {
            ((IMediaControl)this.graphBuilder).Run();
        }

        public virtual void Start()
        {
            Helper.ThrowIf(isStarted, SR.Get("Error.AlreadyStarted"));
            isStarted = true;

            // The graph of an earlier Start gives up the devices, so that the new graph can take
            // them, and is released with its grabbers.
            if (this.graphBuilder != null)
            {
                FilterDevice.RemoveFilters(this.graphBuilder, VideoSource, AudioSource, VideoCompressor, AudioCompressor);
                ReleaseGraph();
            }

            try
            {
                // A new graph per Start; binding the capture builder to it makes every later
                // RenderStream add its connections to this graph.
                this.graphBuilder = (IGraphBuilder)new FilterGraph();
                this.captureGraphBuilder = (ICaptureGraphBuilder2)new CaptureGraphBuilder2();
                Ensure(this.captureGraphBuilder.SetFiltergraph(this.graphBuilder));
                IBaseFilter mux = null;
                IFileSinkFilter filter = null;

                ///输出文件名重置
                if (!string.IsNullOrEmpty(OutputFileName))
                {
                    // SetOutputFileName adds the AVI mux and the file writer to the graph and
                    // returns the mux. With an empty OutputFileName mux stays null, which
                    // ConnectVideo rejects.
                    Ensure(this.captureGraphBuilder.SetOutputFileName(MediaSubTypes.Avi, OutputFileName, out mux, out filter));
                }

                // Video is connected before audio, and both render into the same mux, so one AVI
                // file holds both streams.
                ConnectVideo(mux);
                ConnectAudio(mux);
                ((IMediaControl)this.graphBuilder).Run();
            }
            finally
            {
                // The capture builder is released whether or not the build succeeded; the graph
                // and grabbers stay alive for Stop, the next Start and Dispose.
                Helper.COMRelease(this.captureGraphBuilder);
            }
        }

        /// <summary>
        /// Clears the flag first, then detaches only the video grabber handler. The graph is
        /// stopped but not released, so it remains until the next Start or Dispose.
        /// </summary>
        public void Stop()
        {
            isStarted = false;
            if (this.videoGrabberCallback != null)
            {
                this.videoGrabberCallback.Grabbed -= new EventHandler<SampleGrabberEventArgs>(this.VideoCallback_Grabbed);
                this.videoGrabberCallback = null;
            }
            ((IMediaControl)this.graphBuilder).Stop();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposed flag makes repeat calls do nothing; the graph is released only on the
        /// explicit Dispose path.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (this.graphBuilder != null)
                    {
                        ReleaseGraph();
                    }
                }

                disposed = true;
            }
        }

        /// <summary>
        /// Releases the graph that Start built, with its grabbers; Start and Dispose both use it.
        /// </summary>
        private void ReleaseGraph()
        {
            Helper.COMRelease(this.graphBuilder);
            // Each field is nulled after release, so Dispose and the next Start see no graph left
            // to free.
            this.graphBuilder = null;

            Helper.COMRelease(this.videoGrabber);
            this.videoGrabber = null;

            Helper.COMRelease(this.audioGrabber);
            this.audioGrabber = null;
        }

        /// <summary>
        /// mux is checked before the source, so a missing mux throws even when no video is set.
        /// With a compressor, the chain is source to grabber to compressor, then compressor to mux;
        /// without one, it is source to grabber to mux.
        /// </summary>
        private void ConnectVideo(IBaseFilter mux)
        {
            Helper.ThrowIfNull(mux, SR.Get("Error.NullObjectFound", "Mux"));

            IBaseFilter grabberFilter = null;
            if (VideoSource != null)
            {
                MediaSize = this.VideoSource.Caps.InputSize;

                this.videoGrabberCallback = new SampleGrabberCallback();
                // The handler is attached before the grabber is configured and added, so the first
                // buffer delivered after Run already reaches VideoCaptured.
                this.videoGrabberCallback.Grabbed += new EventHandler<SampleGrabberEventArgs>(this.VideoCallback_Grabbed);

                this.videoGrabber = (ISampleGrabber)new SampleGrabber();
                ConfigureVideoSampleGrabber(this.videoGrabber, this.videoGrabberCallback);
                grabberFilter = this.videoGrabber as IBaseFilter;
                
                // Filters must already be in the graph for RenderStream to connect them.
                Ensure(this.graphBuilder.AddFilter(grabberFilter, "Video Grabber"));
                Ensure(this.graphBuilder.AddFilter(this.VideoSource.Filter, "Video Source"));

                if (VideoCompressor != null)
                {
                    Ensure(this.graphBuilder.AddFilter(VideoCompressor.Filter, "Video Compressor"));                    
                    ConnectPins(VideoSource.Filter, grabberFilter, VideoCompressor.Filter);
                    ConnectPins(VideoCompressor.Filter, null, mux);
                }
                else
                {
                    ConnectPins(VideoSource.Filter, grabberFilter, mux);
                }
            }           
        }

        /// <summary>
        /// Same shape as ConnectVideo, using the audio grabber; no size is recorded, because audio
        /// clips carry no format.
        /// </summary>
        private void ConnectAudio(IBaseFilter mux)
        {
            Helper.ThrowIfNull(mux, SR.Get("Error.NullObjectFound", "Mux"));

            IBaseFilter audioGrabberFilter = null;

            if (AudioSource != null)
            {
                this.audioGrabberCallback = new SampleGrabberCallback();
                this.audioGrabberCallback.Grabbed += new EventHandler<SampleGrabberEventArgs>(AudioCallback_Grabbed);

                this.audioGrabber = (ISampleGrabber)new SampleGrabber();
                ConfigureAudioSampleGrabber(this.audioGrabber, this.audioGrabberCallback);
                audioGrabberFilter = this.audioGrabber as IBaseFilter;
                
                Ensure(this.graphBuilder.AddFilter(audioGrabberFilter, "Audio Grabber"));
                Ensure(this.graphBuilder.AddFilter(AudioSource.Filter, "Audio Source"));

                if (AudioCompressor != null)
                {
                    Ensure(this.graphBuilder.AddFilter(AudioCompressor.Filter, "Audio Compressor"));
                    ConnectPins(AudioSource.Filter, audioGrabberFilter, AudioCompressor.Filter);
                    ConnectPins(AudioCompressor.Filter, null, mux);                    
                }
                else
                {
                    ConnectPins(AudioSource.Filter, audioGrabberFilter, mux);                    
                }
            }
        }

        private void VideoCallback_Grabbed(object sender, SampleGrabberEventArgs e)
        {
            // Every frame is labelled RGB24 at the source's caps size, matching the media type
            // that ConfigureVideoSampleGrabber forces on the grabber.
            VideoFormat format = new VideoFormat(PixelFormats.Rgb24, MediaSize.Width, MediaSize.Height);
            VideoClip clip = new VideoClip(e.Time.Ticks, e.Data, format);
            OnVideoCaptured(this, new VideoCapturedEventArgs(clip));           
        }

        private void AudioCallback_Grabbed(object sender, SampleGrabberEventArgs e)
        {
            // Audio clips carry only the raw bytes and the sample time in ticks.
            AudioClip clip = new AudioClip();
            clip.Data = e.Data;
            clip.Timestamp = e.Time.Ticks;
            OnAudioCaptured(this, new AudioCapturedEventArgs(clip));
        }

        /// <summary>
        /// With a null pin category and a null media type, RenderStream picks the output pin itself
        /// and inserts any intermediate filters; a null mid connects the source straight to the
        /// target.
        /// </summary>
        private void ConnectPins(IBaseFilter source, IBaseFilter mid, IBaseFilter target)
        {
            Ensure(this.captureGraphBuilder.RenderStream(null, null, source, mid, target));
        }

        /// <summary>
        /// Every HRESULT from graph building goes through Helper.COMThrow.
        /// </summary>
        private static void Ensure(int hr)
        {
            Helper.COMThrow(hr);
        }

        /// <summary>
        /// Restricts the grabber to RGB24 video with a VideoInfo header, so the connection either
        /// negotiates that format or fails; the media type is freed once it has been set.
        /// </summary>
        private static void ConfigureVideoSampleGrabber(ISampleGrabber grabber, ISampleGrabberCB callback)
        {
            AMMediaType mediatype = new AMMediaType();
            mediatype.majorType = MediaType.Video;
            mediatype.subType = MediaSubTypes.RGB24;
            mediatype.formatType = FormatType.VideoInfo;
            Ensure(grabber.SetMediaType(mediatype));
            AMMediaType.Free(mediatype);
            mediatype = null;

            // Configure the samplegrabber
            grabber.SetOneShot(false);
            // Runs continuously rather than one-shot and buffers samples; callback type 1 selects
            // BufferCB, which is handed a copy of each sample buffer.
            grabber.SetBufferSamples(true);
            Ensure(grabber.SetCallback(callback, 1));
        }

        /// <summary>
        /// Restricts the grabber to PCM audio with a WaveFormatEx header and no format block, then
        /// sets it up the same way as the video grabber.
        /// </summary>
        private static void ConfigureAudioSampleGrabber(ISampleGrabber grabber, ISampleGrabberCB callback)
        {
            AMMediaType mediatype = new AMMediaType();
            mediatype.majorType = MediaType.Audio;
            mediatype.subType = MediaSubTypes.PCM;
            mediatype.formatType = FormatType.WaveEx;
            mediatype.formatPtr = IntPtr.Zero;
            Ensure(grabber.SetMediaType(mediatype));
            AMMediaType.Free(mediatype);
            mediatype = null;

            // Configure the samplegrabber
            grabber.SetOneShot(false);
            grabber.SetBufferSamples(true);
            Ensure(grabber.SetCallback(callback, 1));
        }

        /// <summary>
        /// Raises only when there are subscribers; the sender is whatever the caller passes.
        /// </summary>
        void OnVideoCaptured(object sender, VideoCapturedEventArgs e)
        {
            if (VideoCaptured != null)
                VideoCaptured(sender, e);
        }

        void OnAudioCaptured(object sender, AudioCapturedEventArgs e)
        {
            if (AudioCaptured != null)
                AudioCaptured(sender, e);
        }   
    }
}
