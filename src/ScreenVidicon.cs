/*
 * Records the screen, with optional audio, by building and running a DirectShow filter graph.
 * Start replaces any earlier graph and wires an image source filter into an AVI multiplexer and
 * file writer, optionally through a video compressor. That filter's frames come from a
 * ScreenCaptureSource callback. Start then does the same for an optional audio device and
 * compressor and runs the graph. Pause, Resume and Stop act on the graph that Start built, so
 * Start must come first, and Dispose releases that graph and the frame callback.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using BelraRio.Media.DirectShow;
using BelraRio.Utilities;
using System.Security;
using System.Runtime.ConstrainedExecution;


namespace BelraRio.Media
{
    public class ScreenVidicon
    {
        #region Public Properties
        public AudioInputDevice AudioSource { get; set; }

        public VideoCompressor VideoCompressor { get; set; }

        public AudioCompressor AudioCompressor { get; set; }

        public string OutputFileName { get; set; }

        public Rectangle Rect { get; set; }

        #endregion

        #region Public Methods
        /// <summary>
        /// Like Resume and Stop, this needs the graph that Start created, because graphBuilder is
        /// null before then.
        /// </summary>
        public void Pause()
        {
            ((IMediaControl)this.graphBuilder).Pause();
        }

        public void Resume()
        {
            ((IMediaControl)this.graphBuilder).Run();
        }

        /// <summary>
        /// The capture graph builder lives only for this call and is released in the finally block
        /// even when a step throws, while the filter graph is kept for Pause, Resume, Stop and
        /// Dispose.
        /// </summary>
        public virtual void Start()
        {
            // The graph of an earlier Start gives up the devices, so that the new graph can take
            // them, and is released.
            if (this.graphBuilder != null)
            {
                FilterDevice.RemoveFilters(this.graphBuilder, AudioSource, VideoCompressor, AudioCompressor);
                Helper.COMRelease(this.graphBuilder);
            }
            this.graphBuilder = (IGraphBuilder)new FilterGraph();
            this.captureGraphBuilder = (ICaptureGraphBuilder2)new CaptureGraphBuilder2();

            try
            {
                this.src = new PEBImageSourceFilter();
                // The source filter's free output pin also exposes the configuration interface
                // that takes the media type and the frame callback.
                IPin srcPin = GetUnconnectedPin((IBaseFilter)this.src, PinDirection.Output);
                IPEBImageSampleConfig cfg = (IPEBImageSampleConfig)srcPin;

                this.push = new ScreenCaptureSource();
                // This replaces the full-screen default set by ScreenCaptureSource, so Rect must
                // be set before Start.
                this.push.Rect = this.Rect;
                this.push.SetMediaType(cfg);
                Ensure(cfg.SetBitmapCB(this.push));

                IBaseFilter muxFilter = null;
                IFileSinkFilter sinkFilter = null;
                Ensure(captureGraphBuilder.SetFiltergraph(this.graphBuilder));
                // Without an output file name no multiplexer or file writer is created, and
                // muxFilter stays null when the streams are rendered.
                if (!string.IsNullOrEmpty( this.OutputFileName)) 
                    Ensure(captureGraphBuilder.SetOutputFileName(MediaSubTypes.Avi, OutputFileName, out muxFilter, out sinkFilter));

                Ensure(graphBuilder.AddFilter((IBaseFilter)this.src, "Screen Source"));

                IBaseFilter videoCompressorFilter = null;
                if (this.VideoCompressor != null)
                {
                    Ensure(graphBuilder.AddFilter(this.VideoCompressor.Filter, "Video Compressor"));
                    videoCompressorFilter = this.VideoCompressor.Filter;
                }
                ConnectPins((IBaseFilter)this.src, videoCompressorFilter, muxFilter);

                // Audio is added only when a device is set, and the audio compressor is ignored
                // otherwise.
                if (this.AudioSource != null)
                {
                    Ensure(this.graphBuilder.AddFilter(AudioSource.Filter, "Audio Source"));

                    IBaseFilter audioCompressorFilter = null;
                    if (this.AudioCompressor != null)
                    {
                        Ensure(this.graphBuilder.AddFilter(this.AudioCompressor.Filter, "Audio Compressor"));
                        audioCompressorFilter = this.AudioCompressor.Filter;
                    }
                    ConnectPins(this.AudioSource.Filter, audioCompressorFilter, muxFilter);
                }

                ((IMediaControl)this.graphBuilder).Run();
            }
            finally
            {
                Helper.COMRelease(captureGraphBuilder);
            }
        }

        /// <summary>
        /// Relies on the capture graph builder, which exists only while Start runs.
        /// </summary>
        private void ConnectPins(IBaseFilter source, IBaseFilter mid, IBaseFilter target)
        {
            Ensure(this.captureGraphBuilder.RenderStream(null, null, source, mid, target));
        }

        /// <summary>
        /// Only Dispose, or the next Start, releases the graph itself. push is not cleared here, so
        /// Dispose may dispose it again, which its disposed flag tolerates.
        /// </summary>
        public void Stop()
        {
            ((IMediaControl)this.graphBuilder).Stop();

            if (this.push != null)
                this.push.Dispose();
        }
        #endregion

        #region Destructor and IDisposable
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // Only an explicit Dispose with a built graph releases anything, and the frame
            // callback is disposed and cleared before the graph is released. The flag turns later
            // calls into no-ops.
            if (!this.disposed)
            {
                if (disposing && this.graphBuilder != null)
                {
                    if (this.push != null)
                    {
                        this.push.Dispose();
                        this.push = null;
                    }
                    Helper.COMRelease(this.graphBuilder);
                    this.graphBuilder = null;
                }
                this.disposed = true;
            }
        }
        #endregion
        #region Private Data Members
        /// <summary>
        /// Kept from one Start to the next so that the following Start or Dispose can release it.
        /// </summary>
        private IGraphBuilder graphBuilder = null;
        private PEBImageSourceFilter src = null;
        private ScreenCaptureSource push = null;
        private ICaptureGraphBuilder2 captureGraphBuilder = null;
        #endregion

        #region PInvokes
        [DllImport("quartz.dll", EntryPoint = "AMGetErrorText")]
        private static extern int AMGetErrorText(int hr, StringBuilder buf, int max);
        #endregion
        #region Private Methods
        /// <summary>
        /// Fills a buffer capped at 160 characters with the text for an HRESULT, and returns null
        /// when AMGetErrorText reports zero characters.
        /// </summary>
        private static string GetErrorText(int hr)
        {
            StringBuilder sb = new StringBuilder(160, 160);
            if (AMGetErrorText(hr, sb, 160) > 0)
            {
                return sb.ToString();
            }
            else
            {
                return null;
            }
        }

        private static void Ensure(int hr)
        {
            Helper.COMThrow(hr);
        }

        /// <summary>
        /// Walks the filter's pins one at a time and returns the first pin with the wanted
        /// direction that ConnectedTo reports as unconnected, or null if there is none. A matching
        /// pin that is already connected is released together with its peer, and the returned pin
        /// is handed to the caller.
        /// </summary>
        private static IPin GetUnconnectedPin(IBaseFilter filter, PinDirection dir)
        {
            IPin foundPin = null;

            IEnumPins evm;
            Helper.COMThrow(filter.EnumPins(out evm));

            IPin[] pins = new IPin[1];

            int hr, pinsFetchedCount;
            // The loop ends as soon as Next returns anything but S_OK, and running out of pins is
            // one such case.
            while ((foundPin == null) && ((hr = evm.Next(1, pins, out pinsFetchedCount)) == S_OK))
            {
                IPin currentPin = pins[0];
                PinDirection pinDir;
                Helper.COMThrow(currentPin.QueryDirection(out pinDir));
                if (pinDir == dir)
                {
                    IPin connectedPin;
                    int hrConnected = currentPin.ConnectedTo(out connectedPin);
                    //已經是被連線的PIN了，直接放掉來節省系統的資源
                    if (Successed(hrConnected))
                    {
                        Helper.COMRelease(connectedPin);
                        Helper.COMRelease(currentPin);
                    }
                    // 找到適當的PIN
                    else
                    {
                        foundPin = currentPin;
                    }
                }
            }

            Helper.COMRelease(evm);
            return foundPin;
        }

        public static bool Successed(int hr)
        {
            // Only exactly S_OK counts, so other success codes such as S_FALSE give false.
            return hr == S_OK;
        }
        #endregion

        #region Private Data Member
        private const int S_OK = 0;

        private bool disposed = false;
        #endregion

        /// <summary>
        /// Returns the outer bounds of the window under a screen point, or null if no window is
        /// there or GetWindowInfo fails; handle is set either way.
        /// </summary>
        public static Rect? WindowInfoFromPoint(double x, double y, out IntPtr handle)
        {
            // Convert.ToInt32 rounds halves to even, so 10.5 becomes 10 and 11.5 becomes 12.
            handle = Win32.WindowFromPoint(new Win32.POINT(Convert.ToInt32(x), Convert.ToInt32(y)));
            if (handle != IntPtr.Zero)
            {
                Win32.WINDOWINFO info = new Win32.WINDOWINFO();
                if (Win32.GetWindowInfo(handle, ref info))
                {
                    Win32.RECT r = info.rcWindow;
                    // Edges become a size: left 100, top 50, right 900 and bottom 650 give an 800
                    // × 600 rect at (100, 50).
                    return new Rect(r.left, r.top, r.right - r.left, r.bottom - r.top);
                }
            }

            return null;
        }

    }
}
