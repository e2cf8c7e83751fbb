/*
 * Finds DirectShow devices of one filter category by friendly name and wraps each bound filter in
 * a typed FilterDevice subclass. Each GetDevice passes its category to Find. Find walks the system
 * device enumerator, reads each moniker's FriendlyName from its property bag and binds the first
 * match to an IBaseFilter. VideoDevice.Caps asks the filter's first output pin for its current
 * format and keeps only the frame size. RemoveFilters takes filters out of a graph.
 */
namespace BelraRio.Media
{
    using System;
    using System.Drawing;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;
    using BelraRio.Media.DirectShow;
    using BelraRio.Utilities;

    /// <summary>
    /// A DirectShow device of one filter category, found by its friendly name and bound to its
    /// filter.
    /// </summary>
    public abstract class FilterDevice
    {
        /// <summary>
        /// Set only by Find, from the moniker that matched.
        /// </summary>
        public IBaseFilter Filter { get; internal set; }

        /// <summary>
        /// Enumerates the category as MediaService.GetDevices does and binds the first moniker
        /// whose FriendlyName matches; null when no device of the category has the name.
        /// </summary>
        internal static T Find<T>(Guid category, string friendlyName) where T : FilterDevice, new()
        {
            IEnumMoniker e;
            ICreateDevEnum c = (ICreateDevEnum)new CreateDevEnum();
            // CDef.None asks for every device of the category, with no filtering flags.
            Helper.COMThrow(c.CreateClassEnumerator(category, out e, CDef.None));
            // The enumerator comes back null when the category has no devices, with a success code
            // that COMThrow lets through.
            if (e == null)
                return null;

            try
            {
                // Next fills a caller array one moniker at a time; the loop ends as soon as Next
                // returns anything but S_OK (0), which is S_FALSE once the list is exhausted.
                IMoniker[] mon = new IMoniker[1];
                while (e.Next(1, mon, IntPtr.Zero) == 0)
                {
                    object bag, name;
                    Guid bagId = typeof(IPropertyBag).GUID;
                    mon[0].BindToStorage(null, null, ref bagId, out bag);
                    Helper.COMThrow(((IPropertyBag)bag).Read("FriendlyName", out name, null));
                    // The bag is needed only for the name, so it is released at once, before the
                    // comparison.
                    Helper.COMRelease(bag);

                    // Exact, case-sensitive comparison; a FriendlyName that is not a string gives
                    // null here.
                    if (friendlyName == name as string)
                    {
                        object filter;
                        Guid filterId = typeof(IBaseFilter).GUID;
                        mon[0].BindToObject(null, null, ref filterId, out filter);
                        Helper.COMRelease(mon[0]);
                        return new T { Filter = (IBaseFilter)filter };
                    }
                    Helper.COMRelease(mon[0]);
                }
            }
            finally
            {
                // The enumerator is released on every exit: a match, no match, or an exception.
                Helper.COMRelease(e);
            }

            return null;
        }

        /// <summary>
        /// Takes the devices' filters out of the graph, which frees them to join another graph.
        /// </summary>
        internal static void RemoveFilters(IGraphBuilder graph, params FilterDevice[] devices)
        {
            // Null entries are skipped, so callers can pass devices they did not use.
            foreach (FilterDevice device in devices)
            {
                if (device != null)
                    graph.RemoveFilter(device.Filter);
            }
        }
    }

    public class VideoDevice : FilterDevice
    {
        public static VideoDevice GetDevice(string friendlyName)
        {
            return Find<VideoDevice>(FilterCategory.VideoInputDevice, friendlyName);
        }

        /// <summary>
        /// The camera's current format, from the IAMStreamConfig of its output pin.
        /// </summary>
        public VideoCapabilities Caps
        {
            get
            {
                IEnumPins pins;
                Helper.COMThrow(Filter.EnumPins(out pins));
                IPin[] pin = new IPin[1];
                IPin output = null;
                int fetched;
                // Stops at the first output pin; input pins met earlier are released as they are
                // seen.
                while (output == null && pins.Next(1, pin, out fetched) == 0)
                {
                    PinDirection direction;
                    Helper.COMThrow(pin[0].QueryDirection(out direction));
                    if (direction == PinDirection.Output)
                        output = pin[0];
                    else
                        Helper.COMRelease(pin[0]);
                }
                Helper.COMRelease(pins);

                AMMediaType mediaType;
                // The cast queries the output pin for IAMStreamConfig.
                Helper.COMThrow(((IAMStreamConfig)output).GetFormat(out mediaType));
                Helper.COMRelease(output);
                try
                {
                    VideoInfoHeader vih = (VideoInfoHeader)Marshal.PtrToStructure(mediaType.formatPtr, typeof(VideoInfoHeader));
                    // A top-down bitmap has a negative height, so Abs turns a 640 by -480 header
                    // into 640 x 480.
                    return new VideoCapabilities(new Size(vih.BmiHeader.Width, Math.Abs(vih.BmiHeader.Height)));
                }
                finally
                {
                    // The finally frees the format block even when reading it throws.
                    AMMediaType.Free(mediaType);
                }
            }
        }
    }

    public class VideoCapabilities
    {
        internal VideoCapabilities(Size inputSize)
        {
            InputSize = inputSize;
        }

        public Size InputSize { get; private set; }
    }

    public class AudioInputDevice : FilterDevice
    {
        public static AudioInputDevice GetDevice(string friendlyName)
        {
            return Find<AudioInputDevice>(FilterCategory.AudioInputDevice, friendlyName);
        }
    }

    public class VideoCompressor : FilterDevice
    {
        public static VideoCompressor GetDevice(string friendlyName)
        {
            return Find<VideoCompressor>(FilterCategory.VideoCompressorCategory, friendlyName);
        }
    }

    public class AudioCompressor : FilterDevice
    {
        public static AudioCompressor GetDevice(string friendlyName)
        {
            return Find<AudioCompressor>(FilterCategory.AudioCompressorCategory, friendlyName);
        }
    }
}
