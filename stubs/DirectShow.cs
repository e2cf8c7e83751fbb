// Stand-in for DirectShow and the capture devices of a user's machine, compiled where the build is not
// on Windows. It defines the co-classes that the media code creates (FilterGraph, CaptureGraphBuilder2,
// SampleGrabber, CreateDevEnum, PEBImageSourceFilter) as managed objects implementing the interop
// interfaces. The machine has two cameras, a microphone and two compressors of each kind. While the
// graph runs, each connected source produces samples on a thread of its own and pushes them down its
// chain of filters; the AVI mux appends each sample that reaches it to the output file as a chunk:
// four-character code, length (32-bit little-endian), bytes. No AVI headers are written.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Threading;

namespace BelraRio.Media.DirectShow
{
    internal static class HResult
    {
        public const int S_OK = 0;
        public const int S_FALSE = 1;
        public const int E_FAIL = unchecked((int)0x80004005);
        public const int E_INVALIDARG = unchecked((int)0x80070057);
        public const int VFW_E_NOT_CONNECTED = unchecked((int)0x80040209);
    }

    /// <summary>
    /// The system device enumerator over the stand-in machine's devices.
    /// </summary>
    internal class CreateDevEnum : ICreateDevEnum
    {
        private static readonly DeviceMoniker[] devices =
        {
            new DeviceMoniker(FilterCategory.VideoInputDevice, "USB Web Camera", () => new CameraFilter(640, 480)),
            new DeviceMoniker(FilterCategory.VideoInputDevice, "Integrated Camera", () => new CameraFilter(320, 240)),
            new DeviceMoniker(FilterCategory.AudioInputDevice, "麦克风 (High Definition Audio 设备)", () => new MicrophoneFilter()),
            new DeviceMoniker(FilterCategory.VideoCompressorCategory, "Microsoft Video 1", () => new CompressorFilter()),
            new DeviceMoniker(FilterCategory.VideoCompressorCategory, "Cinepak Codec by Radius", () => new CompressorFilter()),
            new DeviceMoniker(FilterCategory.AudioCompressorCategory, "IMA ADPCM", () => new CompressorFilter()),
            new DeviceMoniker(FilterCategory.AudioCompressorCategory, "GSM 6.10", () => new CompressorFilter())
        };

        /// <summary>
        /// S_FALSE and no enumerator for a category that has no devices.
        /// </summary>
        public int CreateClassEnumerator(Guid category, out IEnumMoniker enumMoniker, CDef flags)
        {
            DeviceMoniker[] found = devices.Where(d => d.Category == category).ToArray();
            enumMoniker = found.Length == 0 ? null : new MonikerEnum(found);
            return found.Length == 0 ? HResult.S_FALSE : HResult.S_OK;
        }
    }

    internal class MonikerEnum : IEnumMoniker
    {
        private readonly IMoniker[] monikers;
        private int index;

        public MonikerEnum(IMoniker[] monikers)
        {
            this.monikers = monikers;
        }

        public int Next(int celt, IMoniker[] rgelt, IntPtr pceltFetched)
        {
            int fetched = 0;
            while (fetched < celt && index < monikers.Length)
                rgelt[fetched++] = monikers[index++];
            if (pceltFetched != IntPtr.Zero)
                Marshal.WriteInt32(pceltFetched, fetched);
            return fetched == celt ? HResult.S_OK : HResult.S_FALSE;
        }

        public int Skip(int celt) { throw new NotImplementedException(); }
        public void Reset() { throw new NotImplementedException(); }
        public void Clone(out IEnumMoniker ppenum) { throw new NotImplementedException(); }
    }

    /// <summary>
    /// A device's moniker; it is also the property bag that holds the device's FriendlyName.
    /// </summary>
    internal class DeviceMoniker : IMoniker, IPropertyBag
    {
        private readonly string name;
        private readonly Func<StubFilter> createFilter;

        public DeviceMoniker(Guid category, string name, Func<StubFilter> createFilter)
        {
            Category = category;
            this.name = name;
            this.createFilter = createFilter;
        }

        public Guid Category { get; private set; }

        public int Read(string propertyName, out object value, object errorLog)
        {
            value = propertyName == "FriendlyName" ? name : null;
            return value == null ? HResult.E_INVALIDARG : HResult.S_OK;
        }

        public void BindToStorage(IBindCtx pbc, IMoniker pmkToLeft, ref Guid riid, out object ppvObj)
        {
            ppvObj = this;
        }

        public void BindToObject(IBindCtx pbc, IMoniker pmkToLeft, ref Guid riidResult, out object ppvResult)
        {
            ppvResult = createFilter();
        }

        /// <summary>
        /// The class id of the device's filter.
        /// </summary>
        public void GetClassID(out Guid pClassID)
        {
            Marshal.ThrowExceptionForHR(createFilter().GetClassID(out pClassID));
        }

        public int IsDirty() { throw new NotImplementedException(); }
        public void Load(IStream pStm) { throw new NotImplementedException(); }
        public void Save(IStream pStm, bool fClearDirty) { throw new NotImplementedException(); }
        public void GetSizeMax(out long pcbSize) { throw new NotImplementedException(); }
        public void Reduce(IBindCtx pbc, int dwReduceHowFar, ref IMoniker ppmkToLeft, out IMoniker ppmkReduced) { throw new NotImplementedException(); }
        public void ComposeWith(IMoniker pmkRight, bool fOnlyIfNotGeneric, out IMoniker ppmkComposite) { throw new NotImplementedException(); }
        public void Enum(bool fForward, out IEnumMoniker ppenumMoniker) { throw new NotImplementedException(); }
        public int IsEqual(IMoniker pmkOtherMoniker) { throw new NotImplementedException(); }
        public void Hash(out int pdwHash) { throw new NotImplementedException(); }
        public int IsRunning(IBindCtx pbc, IMoniker pmkToLeft, IMoniker pmkNewlyRunning) { throw new NotImplementedException(); }
        public void GetTimeOfLastChange(IBindCtx pbc, IMoniker pmkToLeft, out System.Runtime.InteropServices.ComTypes.FILETIME pFileTime) { throw new NotImplementedException(); }
        public void Inverse(out IMoniker ppmk) { throw new NotImplementedException(); }
        public void CommonPrefixWith(IMoniker pmkOther, out IMoniker ppmkPrefix) { throw new NotImplementedException(); }
        public void RelativePathTo(IMoniker pmkOther, out IMoniker ppmkRelPath) { throw new NotImplementedException(); }
        public void GetDisplayName(IBindCtx pbc, IMoniker pmkToLeft, out string ppszDisplayName) { throw new NotImplementedException(); }
        public void ParseDisplayName(IBindCtx pbc, IMoniker pmkToLeft, string pszDisplayName, out int pchEaten, out IMoniker ppmkOut) { throw new NotImplementedException(); }
        public int IsSystemMoniker(out int pdwMksys) { throw new NotImplementedException(); }
    }

    internal class StubPin : IPin
    {
        public StubPin(PinDirection direction)
        {
            Direction = direction;
        }

        public PinDirection Direction { get; private set; }

        /// <summary>
        /// The pin this one is connected to, or null.
        /// </summary>
        public IPin Peer { get; set; }

        public int ConnectedTo(out IPin pin)
        {
            pin = Peer;
            return Peer == null ? HResult.VFW_E_NOT_CONNECTED : HResult.S_OK;
        }

        public int QueryDirection(out PinDirection direction)
        {
            direction = Direction;
            return HResult.S_OK;
        }

        public int Connect(IPin receivePin, AMMediaType mediaType) { throw new NotImplementedException(); }
        public int ReceiveConnection(IPin connector, AMMediaType mediaType) { throw new NotImplementedException(); }
        public int Disconnect() { throw new NotImplementedException(); }
        public int ConnectionMediaType(AMMediaType mediaType) { throw new NotImplementedException(); }
        public int QueryPinInfo(IntPtr info) { throw new NotImplementedException(); }
    }

    internal class PinEnum : IEnumPins
    {
        private readonly IPin[] pins;
        private int index;

        public PinEnum(IPin[] pins)
        {
            this.pins = pins;
        }

        public int Next(int count, IPin[] found, out int fetched)
        {
            fetched = 0;
            while (fetched < count && index < pins.Length)
                found[fetched++] = pins[index++];
            return fetched == count ? HResult.S_OK : HResult.S_FALSE;
        }
    }

    /// <summary>
    /// A sample over an unmanaged buffer: its time, sync point and the length of its data.
    /// </summary>
    internal class MediaSample : IMediaSample
    {
        public MediaSample(int size, Guid majorType)
        {
            Buffer = Marshal.AllocHGlobal(size);
            Size = size;
            MajorType = majorType;
        }

        public IntPtr Buffer { get; private set; }
        public int Size { get; private set; }
        public Guid MajorType { get; private set; }
        public long Start { get; set; }
        public long End { get; set; }
        public bool SyncPoint { get; private set; }
        public int ActualLength { get; set; }

        public int GetPointer(out IntPtr buffer)
        {
            buffer = Buffer;
            return HResult.S_OK;
        }

        public int SetTime(DsLong start, DsLong end)
        {
            Start = start;
            End = end;
            return HResult.S_OK;
        }

        public int SetSyncPoint(bool isSyncPoint)
        {
            SyncPoint = isSyncPoint;
            return HResult.S_OK;
        }

        public int SetActualDataLength(int length)
        {
            if (length < 0 || length > Size)
                return HResult.E_INVALIDARG;
            ActualLength = length;
            return HResult.S_OK;
        }

        public void Free()
        {
            Marshal.FreeHGlobal(Buffer);
            Buffer = IntPtr.Zero;
        }

        public int GetSize() { throw new NotImplementedException(); }
        public int GetTime(out long start, out long end) { throw new NotImplementedException(); }
        public int IsSyncPoint() { throw new NotImplementedException(); }
        public int IsPreroll() { throw new NotImplementedException(); }
        public int SetPreroll(bool isPreroll) { throw new NotImplementedException(); }
        public int GetActualDataLength() { throw new NotImplementedException(); }
    }

    /// <summary>
    /// A filter with its pins and the next filter of its chain. Deliver passes a sample on
    /// unchanged, as the compressors do.
    /// </summary>
    internal class StubFilter : IBaseFilter
    {
        protected readonly StubPin[] pins;

        public StubFilter(params StubPin[] pins)
        {
            this.pins = pins;
        }

        public StubFilter Next { get; private set; }

        /// <summary>
        /// The graph the filter is in; it can be in one graph at a time.
        /// </summary>
        public FilterGraph Graph { get; set; }

        public void ConnectTo(StubFilter target)
        {
            Next = target;
            StubPin output = pins.First(p => p.Direction == PinDirection.Output);
            StubPin input = target.pins.First(p => p.Direction == PinDirection.Input);
            output.Peer = input;
            input.Peer = output;
        }

        public virtual void Deliver(MediaSample sample)
        {
            if (Next != null)
                Next.Deliver(sample);
        }

        public int GetClassID(out Guid classID)
        {
            classID = GetType().GUID;
            return HResult.S_OK;
        }

        public virtual int Run(long start)
        {
            return HResult.S_OK;
        }

        public virtual int Stop()
        {
            return HResult.S_OK;
        }

        public int EnumPins(out IEnumPins enumPins)
        {
            enumPins = new PinEnum(pins);
            return HResult.S_OK;
        }

        public int Pause() { throw new NotImplementedException(); }
        public int GetState(int milliSecsTimeout, out int state) { throw new NotImplementedException(); }
        public int SetSyncSource(IntPtr clock) { throw new NotImplementedException(); }
        public int GetSyncSource(out IntPtr clock) { throw new NotImplementedException(); }
    }

    internal class CompressorFilter : StubFilter
    {
        public CompressorFilter()
            : base(new StubPin(PinDirection.Input), new StubPin(PinDirection.Output))
        {
        }
    }

    /// <summary>
    /// A filter that produces samples, one every Duration (100-nanosecond units), while the graph runs.
    /// </summary>
    internal abstract class SourceFilter : StubFilter
    {
        protected MediaSample sample;

        protected SourceFilter(StubPin output)
            : base(output)
        {
        }

        /// <summary>
        /// Set once RenderStream has connected the filter; only such sources produce.
        /// </summary>
        public bool Rendered { get; set; }

        public abstract long Duration { get; }

        /// <summary>
        /// Produces and delivers sample number n; false ends the stream.
        /// </summary>
        public abstract bool Produce(long n);

        /// <summary>
        /// Delivers data as sample n, stamped with its place in the stream.
        /// </summary>
        protected bool Send(long n, byte[] data, Guid majorType)
        {
            if (sample == null)
                sample = new MediaSample(data.Length, majorType);
            Marshal.Copy(data, 0, sample.Buffer, data.Length);
            sample.ActualLength = data.Length;
            sample.Start = n * Duration;
            sample.End = sample.Start + Duration;
            Deliver(sample);
            return true;
        }

        public override int Stop()
        {
            if (sample != null)
                sample.Free();
            sample = null;
            return HResult.S_OK;
        }
    }

    /// <summary>
    /// A camera: RGB24 frames of its size, ten a second, whose bytes change from frame to frame.
    /// </summary>
    internal class CameraFilter : SourceFilter
    {
        private readonly int frameSize;
        private byte[] frame;

        public CameraFilter(int width, int height)
            : base(new CameraPin(width, height))
        {
            frameSize = width * height * 3;
        }

        public override long Duration
        {
            get { return 1000000; }
        }

        /// <summary>
        /// The frame is allocated on the first one, so that a filter made only to be listed or
        /// asked for its class id stays small.
        /// </summary>
        public override bool Produce(long n)
        {
            if (frame == null)
                frame = new byte[frameSize];
            for (int i = 0; i < frame.Length; i++)
                frame[i] = (byte)(n + i / 3);
            return Send(n, frame, MediaType.Video);
        }
    }

    /// <summary>
    /// A camera's output pin, which gives its format.
    /// </summary>
    internal class CameraPin : StubPin, IAMStreamConfig
    {
        private readonly int width;
        private readonly int height;

        public CameraPin(int width, int height)
            : base(PinDirection.Output)
        {
            this.width = width;
            this.height = height;
        }

        public int GetFormat(out AMMediaType mediaType)
        {
            VideoInfoHeader vih = new VideoInfoHeader();
            vih.AvgTimePerFrame = 1000000;
            vih.BmiHeader = new BitmapInfoHeader { Size = 40, Width = width, Height = height, Planes = 1, BitCount = 24, ImageSize = width * height * 3 };

            mediaType = new AMMediaType();
            mediaType.majorType = MediaType.Video;
            mediaType.subType = MediaSubTypes.RGB24;
            mediaType.formatType = FormatType.VideoInfo;
            mediaType.fixedSizeSamples = true;
            mediaType.sampleSize = vih.BmiHeader.ImageSize;
            mediaType.formatSize = Marshal.SizeOf(vih);
            mediaType.formatPtr = Marshal.AllocCoTaskMem(mediaType.formatSize);
            Marshal.StructureToPtr(vih, mediaType.formatPtr, false);
            return HResult.S_OK;
        }

        public int SetFormat(AMMediaType mediaType) { throw new NotImplementedException(); }
    }

    /// <summary>
    /// A microphone: 16-bit stereo PCM at 44100 Hz, a buffer of a 440 Hz tone every 100 ms.
    /// </summary>
    internal class MicrophoneFilter : SourceFilter
    {
        private const int Rate = 44100;
        private readonly byte[] buffer = new byte[Rate / 10 * 4];

        public MicrophoneFilter()
            : base(new StubPin(PinDirection.Output))
        {
        }

        public override long Duration
        {
            get { return 1000000; }
        }

        public override bool Produce(long n)
        {
            for (int i = 0; i < Rate / 10; i++)
            {
                short value = (short)(8000 * Math.Sin(2 * Math.PI * 440 * (n * Rate / 10 + i) / Rate));
                buffer[4 * i] = buffer[4 * i + 2] = (byte)value;
                buffer[4 * i + 1] = buffer[4 * i + 3] = (byte)(value >> 8);
            }
            return Send(n, buffer, MediaType.Audio);
        }
    }

    /// <summary>
    /// The generic sample source filter: its output pin takes the format and the callback that fills
    /// each sample.
    /// </summary>
    internal class PEBImageSourceFilter : SourceFilter
    {
        public PEBImageSourceFilter()
            : base(new ImageSourcePin())
        {
        }

        private ImageSourcePin Pin
        {
            get { return (ImageSourcePin)pins[0]; }
        }

        public override long Duration
        {
            get { return Pin.FrameDuration; }
        }

        /// <summary>
        /// Hands the sample to the callback, then passes on as many bytes as it set.
        /// </summary>
        public override bool Produce(long n)
        {
            if (Pin.Callback == null)
                return false;
            if (sample == null)
                sample = new MediaSample(Pin.SampleSize, MediaType.Video);
            sample.ActualLength = 0;
            if (Pin.Callback.SampleCallback(sample) < 0)
                return false;
            Deliver(sample);
            return true;
        }
    }

    internal class ImageSourcePin : StubPin, IPEBImageSampleConfig
    {
        public ImageSourcePin()
            : base(PinDirection.Output)
        {
        }

        public int SampleSize { get; private set; }
        public long FrameDuration { get; private set; }
        public IPEBImageSampleCB Callback { get; private set; }

        /// <summary>
        /// Takes a 40-byte header with a positive ImageSize, the size of each sample, once.
        /// </summary>
        public int SetMediaTypeFromBitmap(ref BitmapInfoHeader bmi, long frameDuration)
        {
            if (bmi.Size != 40 || bmi.ImageSize <= 0 || FrameDuration != 0)
                return HResult.E_FAIL;
            SampleSize = bmi.ImageSize;
            FrameDuration = frameDuration;
            return HResult.S_OK;
        }

        public int SetBitmapCB(IPEBImageSampleCB callback)
        {
            if (FrameDuration == 0)
                return HResult.E_FAIL;
            Callback = callback;
            return HResult.S_OK;
        }

        public int SetMediaType(AMMediaType mediaType) { throw new NotImplementedException(); }
        public int SetMediaTypeEx(AMMediaType mediaType, int bufferSize) { throw new NotImplementedException(); }
    }

    /// <summary>
    /// Hands each sample that passes through to its callback, then passes it on.
    /// </summary>
    internal class SampleGrabber : StubFilter, ISampleGrabber
    {
        private AMMediaType mediaType;
        private bool oneShot;
        private bool bufferSamples;
        private ISampleGrabberCB callback;
        private int whichMethod;

        public SampleGrabber()
            : base(new StubPin(PinDirection.Input), new StubPin(PinDirection.Output))
        {
        }

        public int SetOneShot(bool oneShot)
        {
            this.oneShot = oneShot;
            return HResult.S_OK;
        }

        public int SetMediaType(AMMediaType mediaType)
        {
            this.mediaType = mediaType;
            return HResult.S_OK;
        }

        public int SetBufferSamples(bool bufferThem)
        {
            this.bufferSamples = bufferThem;
            return HResult.S_OK;
        }

        public int SetCallback(ISampleGrabberCB callback, int whichMethodToCallback)
        {
            this.callback = callback;
            this.whichMethod = whichMethodToCallback;
            return HResult.S_OK;
        }

        public override void Deliver(MediaSample sample)
        {
            if (callback != null && whichMethod == 1)
                callback.BufferCB(sample.Start / 1e7, sample.Buffer, sample.ActualLength);
            else if (callback != null)
                callback.SampleCB(sample.Start / 1e7, sample);
            base.Deliver(sample);
        }

        public int GetConnectedMediaType(AMMediaType mediaType) { throw new NotImplementedException(); }
        public int GetCurrentBuffer(ref int bufferSize, IntPtr buffer) { throw new NotImplementedException(); }
        public int GetCurrentSample(out IMediaSample sample) { throw new NotImplementedException(); }
    }

    /// <summary>
    /// Turns each sample into a chunk: "00dc" for video, "01wb" for audio, its length, its bytes.
    /// </summary>
    internal class AviMux : StubFilter
    {
        public AviMux()
            : base(new StubPin(PinDirection.Input), new StubPin(PinDirection.Output))
        {
        }

        public override void Deliver(MediaSample sample)
        {
            byte[] chunk = new byte[8 + sample.ActualLength];
            Encoding.ASCII.GetBytes(sample.MajorType == MediaType.Video ? "00dc" : "01wb", 0, 4, chunk, 0);
            BitConverter.GetBytes(sample.ActualLength).CopyTo(chunk, 4);
            Marshal.Copy(sample.Buffer, chunk, 8, sample.ActualLength);
            ((FileWriter)Next).Write(chunk);
        }
    }

    /// <summary>
    /// Creates its file when the graph runs and closes it when the graph stops.
    /// </summary>
    internal class FileWriter : StubFilter, IFileSinkFilter
    {
        private readonly string fileName;
        private FileStream stream;

        public FileWriter(string fileName)
            : base(new StubPin(PinDirection.Input))
        {
            this.fileName = fileName;
        }

        public override int Run(long start)
        {
            lock (this)
            {
                if (stream == null)
                    stream = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.Read);
            }
            return HResult.S_OK;
        }

        public override int Stop()
        {
            lock (this)
            {
                if (stream != null)
                    stream.Dispose();
                stream = null;
            }
            return HResult.S_OK;
        }

        public void Write(byte[] chunk)
        {
            lock (this)
            {
                if (stream != null)
                {
                    stream.Write(chunk, 0, chunk.Length);
                    stream.Flush();
                }
            }
        }
    }

    internal class CaptureGraphBuilder2 : ICaptureGraphBuilder2
    {
        private FilterGraph graph;

        public int SetFiltergraph(IGraphBuilder graph)
        {
            this.graph = (FilterGraph)graph;
            return HResult.S_OK;
        }

        /// <summary>
        /// Adds the AVI mux and the file writer behind it to the graph.
        /// </summary>
        public int SetOutputFileName(Guid type, string file, out IBaseFilter mux, out IFileSinkFilter sink)
        {
            mux = null;
            sink = null;
            if (type != MediaSubTypes.Avi)
                return HResult.E_INVALIDARG;
            AviMux aviMux = new AviMux();
            FileWriter writer = new FileWriter(file);
            aviMux.ConnectTo(writer);
            graph.AddFilter(aviMux, "AVI Mux");
            graph.AddFilter(writer, file);
            mux = aviMux;
            sink = writer;
            return HResult.S_OK;
        }

        /// <summary>
        /// Joins source, compressor and renderer in that order, leaving out those that are null.
        /// </summary>
        public int RenderStream(DsGuid category, DsGuid mediaType, object source, IBaseFilter compressor, IBaseFilter renderer)
        {
            StubFilter from = (StubFilter)source;
            foreach (StubFilter to in new[] { compressor, renderer }.OfType<StubFilter>())
            {
                from.ConnectTo(to);
                from = to;
            }
            SourceFilter producer = source as SourceFilter;
            if (producer != null)
                producer.Rendered = true;
            return HResult.S_OK;
        }

        public int GetFiltergraph(out IGraphBuilder graph) { throw new NotImplementedException(); }
        public int FindInterface(DsGuid category, DsGuid mediaType, IBaseFilter filter, Guid iid, out object found) { throw new NotImplementedException(); }
    }

    /// <summary>
    /// Runs a thread for each rendered source while the graph runs; Pause holds them and Stop ends
    /// them, then stops every filter.
    /// </summary>
    internal class FilterGraph : IGraphBuilder, IMediaControl
    {
        private readonly List<StubFilter> filters = new List<StubFilter>();
        private readonly object sync = new object();
        private List<Thread> threads;
        private bool paused;

        public int AddFilter(IBaseFilter filter, string name)
        {
            StubFilter stub = (StubFilter)filter;
            lock (sync)
            {
                if (stub.Graph != null)
                    return HResult.E_FAIL;
                stub.Graph = this;
                filters.Add(stub);
            }
            return HResult.S_OK;
        }

        public int RemoveFilter(IBaseFilter filter)
        {
            StubFilter stub = (StubFilter)filter;
            lock (sync)
            {
                if (!filters.Remove(stub))
                    return HResult.E_FAIL;
                stub.Graph = null;
            }
            return HResult.S_OK;
        }

        public int Run()
        {
            lock (sync)
            {
                paused = false;
                Monitor.PulseAll(sync);
                if (threads == null)
                {
                    foreach (StubFilter filter in filters)
                        filter.Run(0);
                    threads = filters.OfType<SourceFilter>().Where(s => s.Rendered).Select(s => new Thread(() => Stream(s)) { IsBackground = true }).ToList();
                    threads.ForEach(t => t.Start());
                }
            }
            return HResult.S_OK;
        }

        public int Pause()
        {
            lock (sync)
                paused = true;
            return HResult.S_OK;
        }

        public int Stop()
        {
            List<Thread> running;
            lock (sync)
            {
                running = threads;
                threads = null;
                Monitor.PulseAll(sync);
            }
            if (running != null)
            {
                foreach (Thread thread in running.Where(t => t != Thread.CurrentThread))
                    thread.Join();
                foreach (StubFilter filter in filters)
                    filter.Stop();
            }
            return HResult.S_OK;
        }

        /// <summary>
        /// Produces the source's samples at its rate until the graph stops. An exception from a
        /// callback ends the stream, as a failing HRESULT would.
        /// </summary>
        private void Stream(SourceFilter source)
        {
            for (long n = 0; ; n++)
            {
                lock (sync)
                {
                    while (paused && threads != null)
                        Monitor.Wait(sync);
                    if (threads == null)
                        return;
                }

                Stopwatch watch = Stopwatch.StartNew();
                try
                {
                    if (!source.Produce(n))
                        return;
                }
                catch (Exception)
                {
                    return;
                }

                TimeSpan rest = TimeSpan.FromTicks(source.Duration) - watch.Elapsed;
                lock (sync)
                {
                    if (threads != null && rest > TimeSpan.Zero)
                        Monitor.Wait(sync, rest);
                }
            }
        }
    }
}
