/*
 * Exercises the media library end to end: it loads the media service by its add-in key, records
 * into a unique temporary AVI path, collects the frames and sound buffers reported through events,
 * then parses the written file as a flat run of chunks to check what reached disk. Camera and
 * screen recorders are also driven directly through start, stop, pause, resume and restart. xUnit
 * creates a new class instance per test, so each test gets its own path, and Dispose deletes that
 * file afterwards. Polling with a twenty-second cap is used wherever a test must wait for data.
 */
namespace BelraRio.Media.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using BelraRio.Framework;
    using Xunit;

    /// <summary>
    /// Drives the library as a host does, on the stand-ins for DirectShow and the desktop.
    /// </summary>
    public class MediaTests : IDisposable
    {
        /// <summary>
        /// The name is compared as an exact string, so it must match the audio source name the
        /// device list returns, including its non-ASCII characters.
        /// </summary>
        private const string Microphone = "麦克风 (High Definition Audio 设备)";
        /// <summary>
        /// A fresh Guid per instance keeps tests from sharing a file; File.Delete does nothing for
        /// a path that was never created.
        /// </summary>
        private readonly string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".avi");

        /// <summary>
        /// Empty host passed to Initialize.
        /// </summary>
        private class AppService : IAppService
        {
        }

        public void Dispose()
        {
            File.Delete(file);
        }

        private static IMediaService LoadMediaService()
        {
            // Single throws unless exactly one type in the service's assembly carries an
            // AddInAttribute keyed "Service.Media", so a missing or duplicate registration fails
            // every test that loads the service; the false argument ignores inherited attributes.
            Type type = typeof(IMediaService).Assembly.GetTypes().Single(t => t.GetCustomAttributes(typeof(AddInAttribute), false).Cast<AddInAttribute>().Any(a => a.Key == "Service.Media"));
            IMediaService service = (IMediaService)Activator.CreateInstance(type);
            service.Initialize(new AppService());
            return service;
        }

        private static void WaitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                // The check comes before each sleep, so a condition already true returns at once
                // and one that stays false fails after about twenty seconds instead of hanging.
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(20), "timed out");
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// The chunks of an output file: four-character code and bytes.
        /// </summary>
        private List<KeyValuePair<string, byte[]>> ReadChunks()
        {
            var chunks = new List<KeyValuePair<string, byte[]>>();
            using (BinaryReader reader = new BinaryReader(File.OpenRead(file)))
            {
                // Each chunk is a four-character code, a little-endian 32-bit length and that many
                // bytes, with no nesting or padding handled; a 12-byte chunk consumes 4 + 4 + 12 =
                // 20 bytes.
                while (reader.BaseStream.Position < reader.BaseStream.Length)
                {
                    string code = new string(reader.ReadChars(4));
                    chunks.Add(new KeyValuePair<string, byte[]>(code, reader.ReadBytes(reader.ReadInt32())));
                }
            }
            return chunks;
        }

        /// <summary>
        /// Records the default configuration, with the given camera when not null, until three
        /// sound buffers and the given number of frames are reported.
        /// </summary>
        private void Record(string camera, int frameCount, List<VideoClip> frames, List<AudioClip> sounds)
        {
            using (IMediaService service = LoadMediaService())
            {
                service.Config.OutputFile = file;
                if (camera != null)
                    service.Config.Video.Source = new MediaDevice(camera);
                // Each add is locked on its list because the events can fire outside the test
                // thread; Assert.Same checks the sender is the service itself.
                service.VideoCaptured += (sender, e) => { lock (frames) frames.Add(e.Clip); Assert.Same(service, sender); };
                service.AudioCaptured += (sender, e) => { lock (sounds) sounds.Add(e.Clip); };
                service.Start();
                // With frameCount 0 only the three audio buffers are awaited, which is how the
                // unknown-camera test finishes; the file is read only after the using block
                // disposes the service.
                WaitFor(() => sounds.Count >= 3 && frames.Count >= frameCount);
                service.Stop();
            }
        }

        [Fact]
        public void RecordingWritesBothStreamsAndReportsEachFrameAndBuffer()
        {
            var frames = new List<VideoClip>();
            var sounds = new List<AudioClip>();
            Record(null, 3, frames, sounds);

            // Three bytes per pixel at 640 by 480 gives 921,600 bytes per frame.
            Assert.All(frames, f => Assert.Equal(640 * 480 * 3, f.Data.Length));
            Assert.Equal(new[] { 640, 480 }, new[] { frames[0].Format.Width, frames[0].Format.Height });
            Assert.True(frames[1].Timestamp > frames[0].Timestamp);
            // Differing data shows consecutive frames are not one repeated buffer.
            Assert.NotEqual(frames[0].Data, frames[1].Data);
            // Integer arithmetic: 44100 / 10 = 4,410, times 4 = 17,640 bytes per buffer.
            Assert.Equal(44100 / 10 * 4, sounds[0].Data.Length);

            var chunks = ReadChunks();
            // In AVI, "00dc" marks video chunks of stream 0 and "01wb" audio chunks of stream 1;
            // each reported clip must appear as exactly one chunk.
            Assert.Equal(frames.Count, chunks.Count(c => c.Key == "00dc"));
            Assert.Equal(sounds.Count, chunks.Count(c => c.Key == "01wb"));
            // The first video chunk equals the first reported frame byte for byte.
            Assert.Equal(frames[0].Data, chunks.First(c => c.Key == "00dc").Value);
        }

        [Fact]
        public void FrameFormatFollowsTheChosenCamera()
        {
            var frames = new List<VideoClip>();
            Record("Integrated Camera", 1, frames, new List<AudioClip>());

            // This camera yields 320 by 240, so 230,400 bytes per frame.
            Assert.Equal(new[] { 320, 240 }, new[] { frames[0].Format.Width, frames[0].Format.Height });
            Assert.Equal(320 * 240 * 3, frames[0].Data.Length);
        }

        [Fact]
        public void UnknownCameraLeavesVideoOutWhileAudioRecords()
        {
            var frames = new List<VideoClip>();
            var sounds = new List<AudioClip>();
            Record("No Such Camera", 0, frames, sounds);

            Assert.Empty(frames);
            // Distinct collapses the codes, so any video chunk would add a second entry.
            Assert.Equal(new[] { "01wb" }, ReadChunks().Select(c => c.Key).Distinct());
        }

        [Fact]
        public void VidiconStartsAgainAfterStopWithTheSameCamera()
        {
            var frames = new List<VideoClip>();
            using (Vidicon vidicon = new Vidicon { VideoSource = VideoDevice.GetDevice("Integrated Camera"), OutputFileName = file })
            {
                vidicon.VideoCaptured += (sender, e) => { lock (frames) frames.Add(e.Clip); };
                vidicon.Start();
                // Frames from the first run are cleared, so only the second Start can satisfy the
                // wait.
                vidicon.Stop();
                frames.Clear();
                vidicon.Start();
                WaitFor(() => frames.Count > 0);
                vidicon.Stop();
            }
        }

        [Fact]
        public void StartRefusesMissingConfigAndEmptyOutputFile()
        {
            using (IMediaService service = LoadMediaService())
            {
                service.Config.OutputFile = "";
                // An empty path is rejected while a config exists; the null-config message is
                // checked only after Config is cleared.
                Assert.Equal("ConfigOutputFile is not valid.", Assert.Throws<InvalidOperationException>(() => service.Start()).Message);
                service.Config = null;
                Assert.Equal("Config is null.", Assert.Throws<InvalidOperationException>(() => service.Start()).Message);
            }
        }

        [Fact]
        public void GetDevicesListsEachTypeAndNothingForAnUnknownType()
        {
            using (IMediaService service = LoadMediaService())
            {
                Func<MediaDeviceType, string[]> names = t => service.GetDevices(t).Select(d => d.Name).ToArray();
                // Assert.Equal compares element by element, so the listed order matters; the
                // undefined value 99 must yield an empty list, not an exception.
                Assert.Equal(new[] { "USB Web Camera", "Integrated Camera" }, names(MediaDeviceType.VideoSource));
                Assert.Equal(new[] { Microphone }, names(MediaDeviceType.AudioSource));
                Assert.Equal(new[] { "Microsoft Video 1", "Cinepak Codec by Radius" }, names(MediaDeviceType.VideoCompressor));
                Assert.Equal(new[] { "IMA ADPCM", "GSM 6.10" }, names(MediaDeviceType.AudioCompressor));
                Assert.Empty(names((MediaDeviceType)99));
            }
        }

        [Fact]
        public void OnUpdatedRaisesUpdatedWithTheServiceAsSender()
        {
            IMediaService service = LoadMediaService();
            object raisedBy = null;
            service.Updated += (sender, e) => raisedBy = sender;
            // The null sender passed in is not forwarded; the event reports the service as sender.
            service.OnUpdated(null, EventArgs.Empty);
            Assert.Same(service, raisedBy);
        }

        [Fact]
        public void ScreenRecordingWritesTheDesktopUnderRect()
        {
            ScreenVidicon vidicon = new ScreenVidicon();
            vidicon.Rect = new Rectangle(250, 150, 100, 100);
            vidicon.OutputFileName = file;
            vidicon.VideoCompressor = VideoCompressor.GetDevice("Microsoft Video 1");
            vidicon.AudioSource = AudioInputDevice.GetDevice(Microphone);
            vidicon.Start();
            // One 100 by 100 frame at four bytes per pixel is 40,000 bytes, so 200,000 bytes spans
            // several frames' worth of data.
            WaitFor(() => new FileInfo(file).Length > 200000);
            vidicon.Stop();
            vidicon.Dispose();

            var chunks = ReadChunks();
            Assert.Contains(chunks, c => c.Key == "01wb");
            byte[] frame = chunks.First(c => c.Key == "00dc").Value;
            Assert.Equal(100 * 100 * 4, frame.Length);
            // Top-left lies on window 1, the middle on window 2 above it (BGRA).
            Assert.Equal(new byte[] { 0xE0, 0xE0, 0xE0, 0xFF }, frame.Take(4));
            // Offset (70 * 100 + 70) * 4 = 28,280 is row 70, column 70, screen point (320, 220),
            // inside the window at (300, 200, 300, 300).
            Assert.Equal(new byte[] { 0xC0, 0x40, 0x20, 0xFF }, frame.Skip((70 * 100 + 70) * 4).Take(4));
            // Row 49, column 99 is screen point (349, 199), one pixel above that window, so it
            // shows the one beneath.
            Assert.Equal(new byte[] { 0xE0, 0xE0, 0xE0, 0xFF }, frame.Skip((49 * 100 + 99) * 4).Take(4));
        }

        [Fact]
        public void ScreenRecordingWritesNothingWhilePausedAndStartsAgainAfterStop()
        {
            ScreenVidicon vidicon = new ScreenVidicon();
            vidicon.Rect = new Rectangle(0, 0, 64, 48);
            vidicon.OutputFileName = file;
            vidicon.VideoCompressor = VideoCompressor.GetDevice("Microsoft Video 1");
            vidicon.Start();
            // Existence is checked first because FileInfo.Length throws for a missing file.
            WaitFor(() => File.Exists(file) && new FileInfo(file).Length > 0);
            vidicon.Pause();
            // The first sleep lets writes already under way finish before the baseline size is
            // taken; the next second must add nothing.
            Thread.Sleep(500);
            long paused = new FileInfo(file).Length;
            Thread.Sleep(1000);
            Assert.Equal(paused, new FileInfo(file).Length);
            vidicon.Resume();
            WaitFor(() => new FileInfo(file).Length > paused);
            vidicon.Stop();
            vidicon.Start();
            WaitFor(() => new FileInfo(file).Length > 0);
            vidicon.Stop();
            vidicon.Dispose();
        }

        [Fact]
        public void WindowInfoFromPointFindsTheTopmostWindow()
        {
            IntPtr handle;
            // Point (400, 300) lies in both windows and the upper one is returned; (150, 650) lies
            // only in the lower one, (10, 10) only on the 1024 by 768 desktop, and (-5, 10) off
            // screen gives null with a zero handle.
            Assert.Equal(new System.Windows.Rect(300, 200, 300, 300), ScreenVidicon.WindowInfoFromPoint(400, 300, out handle));
            IntPtr top = handle;
            Assert.Equal(new System.Windows.Rect(100, 100, 800, 600), ScreenVidicon.WindowInfoFromPoint(150, 650, out handle));
            Assert.NotEqual(top, handle);
            Assert.Equal(new System.Windows.Rect(0, 0, 1024, 768), ScreenVidicon.WindowInfoFromPoint(10, 10, out handle));
            Assert.Null(ScreenVidicon.WindowInfoFromPoint(-5, 10, out handle));
            Assert.Equal(IntPtr.Zero, handle);
        }
    }
}
