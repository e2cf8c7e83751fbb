/*
 * Runs a command-line demonstration chosen by the first argument. It can list devices or record a
 * camera through the media service, which it finds by its add-in key. It can also record a screen
 * area through ScreenVidicon, or report the window under a point. Main returns 0 on success and 2
 * with a usage line for a missing or unknown command. It returns 1 with the message for any
 * exception, including a missing argument or a number that fails to parse.
 */
namespace BelraRio.Media.Example
{
    using System;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using BelraRio.Framework;

    /// <summary>
    /// Does the host's part: loads the media service add-in by its key and drives it, and drives
    /// ScreenVidicon directly.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Declares nothing of its own, and is passed to Initialize as the host.
        /// </summary>
        private class AppService : IAppService
        {
        }

        public static int Main(string[] args)
        {
            try
            {
                // With no arguments the empty string falls through to the usage line.
                switch (args.Length > 0 ? args[0] : "")
                {
                    case "devices":
                        Devices();
                        return 0;
                    case "record":
                        // For "record out.avi 5000 Cam", file is out.avi, the time is 5000 ms and
                        // camera is "Cam"; without a fourth argument camera is null and the
                        // configured video source stays.
                        Record(args[1], int.Parse(args[2]), args.Length > 3 ? args[3] : null);
                        return 0;
                    case "screen":
                        Screen(args[1], new Rectangle(int.Parse(args[2]), int.Parse(args[3]), int.Parse(args[4]), int.Parse(args[5])), int.Parse(args[6]), args.Length > 7 ? args[7] : null);
                        return 0;
                    case "window":
                        // Both coordinates parse with the current culture's number format.
                        Window(double.Parse(args[1]), double.Parse(args[2]));
                        return 0;
                    default:
                        Console.Error.WriteLine("usage: devices | record FILE MILLISECONDS [CAMERA] | screen FILE X Y WIDTH HEIGHT MILLISECONDS [MICROPHONE] | window X Y");
                        return 2;
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }

        /// <summary>
        /// Finds the type marked with the add-in key, as the host does, and creates it.
        /// </summary>
        private static IMediaService LoadMediaService()
        {
            // Single throws unless exactly one type in the assembly that declares IMediaService
            // carries an AddInAttribute with this key; inherited attributes are not considered.
            Type type = typeof(IMediaService).Assembly.GetTypes().Single(t => t.GetCustomAttributes(typeof(AddInAttribute), false).Cast<AddInAttribute>().Any(a => a.Key == "Service.Media"));
            IMediaService service = (IMediaService)Activator.CreateInstance(type);
            // Initialize runs before the caller touches Config or any event.
            service.Initialize(new AppService());
            return service;
        }

        private static void Devices()
        {
            IMediaService service = LoadMediaService();
            foreach (MediaDeviceType type in Enum.GetValues(typeof(MediaDeviceType)))
                Console.WriteLine("{0}: {1}", type, string.Join(", ", service.GetDevices(type).Select(d => d.Name)));
        }

        private static void Record(string file, int milliseconds, string camera)
        {
            // Updated by the handlers below and read only after the service has been disposed.
            int frames = 0, buffers = 0;
            VideoClip last = null;
            using (IMediaService service = LoadMediaService())
            {
                service.Config.OutputFile = file;
                if (camera != null)
                    service.Config.Video.Source = new MediaDevice(camera);
                service.VideoCaptured += (sender, e) => { frames++; last = e.Clip; };
                service.AudioCaptured += (sender, e) => buffers++;
                service.Start();
                // Capture runs while this thread sleeps for the requested time.
                Thread.Sleep(milliseconds);
                service.Stop();
            }
            Console.WriteLine("frames: {0}", frames);
            if (last != null)
                Console.WriteLine("last frame: {0} x {1}, {2} bytes", last.Format.Width, last.Format.Height, last.Data.Length);
            Console.WriteLine("sound buffers: {0}", buffers);
            // FileInfo.Length throws when no file was written, which Main reports with exit code
            // 1.
            Console.WriteLine("file: {0} bytes", new FileInfo(file).Length);
        }

        private static void Screen(string file, Rectangle rect, int milliseconds, string microphone)
        {
            ScreenVidicon vidicon = new ScreenVidicon();
            vidicon.Rect = rect;
            vidicon.OutputFileName = file;
            // Looked up by exact friendly name; GetDevice returns null when no compressor of that
            // name is installed.
            vidicon.VideoCompressor = VideoCompressor.GetDevice("Microsoft Video 1");
            if (microphone != null)
                vidicon.AudioSource = AudioInputDevice.GetDevice(microphone);
            vidicon.Start();
            // With 1000 ms this records 500 ms, pauses 500 ms, then records 500 ms more, so the
            // call lasts 1500 ms; integer division rounds odd values down, 1001 giving 500.
            Thread.Sleep(milliseconds / 2);
            vidicon.Pause();
            Thread.Sleep(milliseconds / 2);
            vidicon.Resume();
            Thread.Sleep(milliseconds / 2);
            vidicon.Stop();
            vidicon.Dispose();
            Console.WriteLine("file: {0} bytes", new FileInfo(file).Length);
        }

        private static void Window(double x, double y)
        {
            IntPtr handle;
            // Null when no window lies at the point; the handle prints in hex through ToInt64.
            System.Windows.Rect? rect = ScreenVidicon.WindowInfoFromPoint(x, y, out handle);
            if (rect.HasValue)
                Console.WriteLine("window 0x{0:x}: {1}", handle.ToInt64(), rect.Value);
            else
                Console.WriteLine("no window at {0}, {1}", x, y);
        }
    }
}
