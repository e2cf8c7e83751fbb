/*
 * Exposes media capture as an add-in service: it lists DirectShow devices by category, holds a
 * MediaConfig, and runs one Vidicon capture built from it. Initialize installs a fixed default
 * config. Start validates Config, stops any running Vidicon and builds a new one whose devices are
 * looked up by name. Its captured events are re-raised to this service's subscribers. Device
 * listing walks a COM moniker enumerator and reads each device's friendly name from its property
 * bag.
 */
namespace BelraRio.Media
{
    using System;
    using System.Collections.Generic;
    using System.Windows.Media;
    using System.Runtime.InteropServices.ComTypes;
    using System.Runtime.InteropServices;
    using BelraRio.Framework;
    using BelraRio.Utilities;
    using BelraRio.Media.DirectShow;

    [AddIn("Service.Media")]
    internal class MediaService : IMediaService
    {
        /// <summary>
        /// Property bag key that ParseDevice reads for each device's display name.
        /// </summary>
        private const string FriendlyNameCode = "FriendlyName";
        private MediaConfig config;

        /// <summary>
        /// The running capture; null before the first Start and after each Stop.
        /// </summary>
        private Vidicon vidicon;
        bool disposed;

        List<VideoClip> videoClips;
        List<AudioClip> audioClips;     
        
        public MediaService()
        {

        }

        /// <summary>
        /// Maps the type to a DirectShow filter category. A type not in the switch leaves category
        /// as Guid.Empty, which is passed to enumeration unchanged.
        /// </summary>
        public MediaDevice[] GetDevices(MediaDeviceType type)
        {
            Guid category = Guid.Empty;
            switch (type)
            {
                case MediaDeviceType.AudioCompressor:
                    category = FilterCategory.AudioCompressorCategory;
                    break;
                case MediaDeviceType.AudioSource:
                    category = FilterCategory.AudioInputDevice;
                    break;
                case MediaDeviceType.VideoCompressor:
                    category = FilterCategory.VideoCompressorCategory;
                    break;
                case MediaDeviceType.VideoSource:
                    category = FilterCategory.VideoInputDevice;
                    break;
            }

            return GetDevices(category);
        }

        public IAppService AppService { get; private set; }
        public bool IsActive { get; set; }
        public bool IsInitialized { get; private set; }
        /// <summary>
        /// Zero until the first Start, which sets it to 1.
        /// </summary>
        public int CacheCability { get; private set; }

        public void SetupDevice(MediaDevice device)
        {

        }

        public MediaConfig Config
        {
            get { return config; }
            set { config = value; }
        }

        /// <summary>
        /// Both checks run before Stop, so a config that fails validation leaves a capture that is
        /// already running untouched.
        /// </summary>
        public void Start()
        {
            Helper.ThrowIfNull(Config, SR.Get("Error.NullObjectFound", "Config"));            

            Helper.ThrowIf(string.IsNullOrEmpty(Config.OutputFile), SR.Get("Error.InvalidObject", "ConfigOutputFile"));

            this.CacheCability = 1;
            this.videoClips = new List<VideoClip>(1);
            this.audioClips = new List<AudioClip>(1);
            // Each Start stops the recording of an earlier one and makes a new Vidicon. Devices are
            // matched by name only; the ID held in the config is not used.
            Stop();
            vidicon = new Vidicon();
            {
                DeviceConfig<AudioFormat> audio = Config.Audio;
                // Audio is optional: a null config section or a null source leaves AudioSource
                // unset, and a compressor is looked up only once a source is set.
                if (audio != null)
                {
                    if (audio.Source != null)
                    {
                        vidicon.AudioSource = AudioInputDevice.GetDevice(audio.Source.Name);
                        if (audio.Compressor != null)
                            vidicon.AudioCompressor = AudioCompressor.GetDevice(audio.Compressor.Name);
                    }
                }                
            }

            {
                // Video follows the same rules as audio: no source means no video device and no
                // compressor.
                DeviceConfig<VideoFormat> video = Config.Video;
                if (video != null)
                {
                    if (video.Source != null)
                    {
                        vidicon.VideoSource = VideoDevice.GetDevice(video.Source.Name);
                        if (video.Compressor != null)
                            vidicon.VideoCompressor = VideoCompressor.GetDevice(video.Compressor.Name);
                    }
                }
            }

            vidicon.OutputFileName = Config.OutputFile;
            // Each Start creates a new Vidicon, so these handlers are attached once per instance
            // and never stack.
            vidicon.AudioCaptured += new EventHandler<AudioCapturedEventArgs>(Vidicon_AudioCaptured);
            vidicon.VideoCaptured += new EventHandler<VideoCapturedEventArgs>(Vidicon_VideoCaptured);
            vidicon.Start();
        }

        /// <summary>
        /// Re-raises with the service, not the Vidicon, as sender.
        /// </summary>
        void Vidicon_VideoCaptured(object sender, VideoCapturedEventArgs e)
        {
            OnVideoCaptured(this, e);
        }

        void Vidicon_AudioCaptured(object sender, AudioCapturedEventArgs e)
        {
            OnAudioCaptured(this, e);
        }        

        /// <summary>
        /// Does nothing when no capture exists; otherwise stops the Vidicon and drops the
        /// reference, so the next Start must build a new one.
        /// </summary>
        public void Stop()
        {
            if (vidicon != null)
            {
                vidicon.Stop();
                vidicon = null;
            }
        }

        public void Close()
        {
            Stop();
        }

        /// <summary>
        /// Replaces Config with fixed defaults: a named microphone with no compressor and
        /// 2-channel, 44100 Hz, 16-bit audio, plus a named camera with a named compressor and RGB24
        /// 640x480 video, both at the last constructor argument 1, written to a fixed AVI path.
        /// </summary>
        public void Initialize(IAppService appService)
        {
            AppService = appService;

            {
                MediaDevice deviceAudioSource = new MediaDevice("麦克风 (High Definition Audio 设备)");
                MediaDevice deviceAudioCompressor = null;
                AudioFormat audioFormat = new AudioFormat(2, 44100, 16);

                DeviceConfig<AudioFormat> audio = new DeviceConfig<AudioFormat>(deviceAudioSource, deviceAudioCompressor, audioFormat, 1);

                MediaDevice deviceVideoSource = new MediaDevice("USB Web Camera");
                MediaDevice deviceVideoCompressor = new MediaDevice("Microsoft Video 1");
                VideoFormat videoFormat = new VideoFormat(PixelFormats.Rgb24, 640, 480);
                DeviceConfig<VideoFormat> video = new DeviceConfig<VideoFormat>(deviceVideoSource, deviceVideoCompressor, videoFormat, 1);

                Config = new MediaConfig(audio, video, @"D:\output.avi");
            }            
        }

        /// <summary>
        /// Raises Updated with the service as sender and empty arguments, whatever sender and
        /// arguments it was given.
        /// </summary>
        public void OnUpdated(object sender, EventArgs e)
        {
            if (Updated != null)
                Updated(this, EventArgs.Empty);
        }
        
        public event EventHandler Updated;

        public event EventHandler<VideoCapturedEventArgs> VideoCaptured;

        public event EventHandler<AudioCapturedEventArgs> AudioCaptured;        

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposed flag makes repeat calls do nothing; the capture is closed only on the
        /// explicit Dispose path, and only if one exists.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (vidicon != null)
                    {
                        Close();
                    }
                }

                disposed = true;
            }
        }

        public object Execute(string command, object args)
        {
            return null;
        }

        public bool Query(string command, object args)
        {
            return false;
        }

        /// <summary>
        /// Creates the system device enumerator for the category and collects one MediaDevice per
        /// moniker, in enumeration order.
        /// </summary>
        private static MediaDevice[] GetDevices(Guid category)
        {
            List<MediaDevice> devs = new List<MediaDevice>();

            IEnumMoniker e;
            ICreateDevEnum c = (ICreateDevEnum)new CreateDevEnum();
            // CreateClassEnumerator returns S_FALSE and a null enumerator when the category holds
            // no devices, so the result is then an empty array rather than an error.
            Helper.COMThrow(c.CreateClassEnumerator(category, out e, CDef.None));

            // Was an enumerator returned?
            if (e != null)
            {
                try
                {
                    IMoniker[] mon = new IMoniker[1];

                    // Fetches one moniker per call; Next returns 0 (S_OK) only while it filled the
                    // slot, so the loop ends at S_FALSE.
                    while (e.Next(1, mon, IntPtr.Zero) == 0)
                    {
                        devs.Add(ParseDevice(mon[0]));
                    }
                }
                finally
                {
                    // Released in finally so the enumerator is freed even when ParseDevice throws
                    // partway through the list.
                    Helper.COMRelease(e);
                }
            }

            return devs.ToArray();
        }

        /// <summary>
        /// Binds the moniker's storage as a property bag, reads FriendlyName and pairs it with the
        /// moniker's class ID. A name value that is not a string becomes null through the as cast.
        /// </summary>
        private static MediaDevice ParseDevice(IMoniker mon)
        {
            IPropertyBag bag = null;
            object obj = null;
            object comObj = null;

            try
            {
                Guid guid = typeof(IPropertyBag).GUID;
                mon.BindToStorage(null, null, ref guid, out obj);
                bag = (IPropertyBag)obj;

                // 取得设备名称
                int hr = bag.Read(FriendlyNameCode, out comObj, null);

                Helper.COMThrow(hr);

                Guid id;
                // 取得设备ID
                mon.GetClassID(out id);

                return new MediaDevice(id, comObj as string);
            }
            finally
            {
                // bag and obj refer to the same bound object, so releasing obj once covers both.
                bag = null;
                if (obj != null)
                {
                    Helper.COMRelease(obj); obj = null;                    
                }
            }
        }        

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
