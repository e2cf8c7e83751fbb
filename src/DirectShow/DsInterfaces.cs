/*
 * Declares the DirectShow COM interfaces for managed calls, each by its GUID, as IUnknown-based
 * or, for IMediaControl, dual. Every method uses PreserveSig, so it returns its HRESULT as an int
 * instead of throwing. Callers then check that value with Helper.COMThrow or compare it with 0
 * (S_OK). The last two interfaces belong to a native sample source filter. Its configuration
 * interface takes a format and a callback object that fills each sample.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace BelraRio.Media.DirectShow
{
    /// <summary>
    /// COM declarations of the DirectShow interfaces that the media classes call. Each lists its
    /// methods in vtable order up to the last one called; earlier methods that nothing calls stay
    /// as slots.
    /// </summary>
    [ComImport, Guid("56a868a9-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IGraphBuilder
    {
        /// <summary>
        /// AddFilter is the first slot after IUnknown, so this order matches the native table.
        /// </summary>
        [PreserveSig]
        int AddFilter([In] IBaseFilter filter, [In, MarshalAs(UnmanagedType.LPWStr)] string name);

        [PreserveSig]
        int RemoveFilter([In] IBaseFilter filter);
    }

    /// <summary>
    /// As a dual interface, its methods follow the IDispatch slots, which the runtime supplies.
    /// </summary>
    [ComImport, Guid("56a868b1-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IMediaControl
    {
        [PreserveSig]
        int Run();

        [PreserveSig]
        int Pause();

        [PreserveSig]
        int Stop();
    }

    [ComImport, Guid("93E5A4E0-2D50-11d2-ABFA-00A0C9C6E38D"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICaptureGraphBuilder2
    {
        [PreserveSig]
        int SetFiltergraph([In] IGraphBuilder graph);

        [PreserveSig]
        int GetFiltergraph([Out] out IGraphBuilder graph);

        /// <summary>
        /// Creates the multiplexer and file writer for the given subtype and file name and hands
        /// both back.
        /// </summary>
        [PreserveSig]
        int SetOutputFileName([In, MarshalAs(UnmanagedType.LPStruct)] Guid type, [In, MarshalAs(UnmanagedType.LPWStr)] string file, [Out] out IBaseFilter mux, [Out] out IFileSinkFilter sink);

        /// <summary>
        /// DsGuid arguments are pointers, so null passes NULL for an unrestricted category or media
        /// type.
        /// </summary>
        [PreserveSig]
        int FindInterface([In] DsGuid category, [In] DsGuid mediaType, [In] IBaseFilter filter, [In, MarshalAs(UnmanagedType.LPStruct)] Guid iid, [Out, MarshalAs(UnmanagedType.IUnknown)] out object found);

        /// <summary>
        /// The source is typed object because it may be a filter or a pin.
        /// </summary>
        [PreserveSig]
        int RenderStream([In] DsGuid category, [In] DsGuid mediaType, [In, MarshalAs(UnmanagedType.IUnknown)] object source, [In] IBaseFilter compressor, [In] IBaseFilter renderer);
    }

    [ComImport, Guid("56a86895-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IBaseFilter
    {
        /// <summary>
        /// The first seven methods come from IPersist and IMediaFilter, which precede EnumPins in
        /// the table.
        /// </summary>
        [PreserveSig]
        int GetClassID([Out] out Guid classID);

        [PreserveSig]
        int Stop();

        [PreserveSig]
        int Pause();

        /// <summary>
        /// start is a reference time in 100-nanosecond units.
        /// </summary>
        [PreserveSig]
        int Run([In] long start);

        [PreserveSig]
        int GetState([In] int milliSecsTimeout, [Out] out int state);

        [PreserveSig]
        int SetSyncSource([In] IntPtr clock);

        [PreserveSig]
        int GetSyncSource([Out] out IntPtr clock);

        [PreserveSig]
        int EnumPins([Out] out IEnumPins pins);
    }

    [ComImport, Guid("56a86892-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEnumPins
    {
        /// <summary>
        /// SizeParamIndex = 0 tells the marshaler that count gives the array's length; fetched
        /// reports how many entries were filled.
        /// </summary>
        [PreserveSig]
        int Next([In] int count, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] IPin[] pins, [Out] out int fetched);
    }

    [ComImport, Guid("56a86891-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IPin
    {
        [PreserveSig]
        int Connect([In] IPin receivePin, [In] AMMediaType mediaType);

        [PreserveSig]
        int ReceiveConnection([In] IPin connector, [In] AMMediaType mediaType);

        [PreserveSig]
        int Disconnect();

        [PreserveSig]
        int ConnectedTo([Out] out IPin pin);

        /// <summary>
        /// AMMediaType is a class, so [Out] passes a pointer to a caller-allocated structure that
        /// the pin fills.
        /// </summary>
        [PreserveSig]
        int ConnectionMediaType([Out] AMMediaType mediaType);

        [PreserveSig]
        int QueryPinInfo([In] IntPtr info);

        [PreserveSig]
        int QueryDirection([Out] out PinDirection direction);
    }

    [ComImport, Guid("a2104830-7c70-11cf-8bce-00aa00a3f1a6"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IFileSinkFilter
    {
    }

    [ComImport, Guid("6B652FFF-11FE-4fce-92AD-0266B5D7C78F"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ISampleGrabber
    {
        [PreserveSig]
        int SetOneShot([In, MarshalAs(UnmanagedType.Bool)] bool oneShot);

        [PreserveSig]
        int SetMediaType([In] AMMediaType mediaType);

        [PreserveSig]
        int GetConnectedMediaType([Out] AMMediaType mediaType);

        [PreserveSig]
        int SetBufferSamples([In, MarshalAs(UnmanagedType.Bool)] bool bufferThem);

        [PreserveSig]
        int GetCurrentBuffer(ref int bufferSize, [In] IntPtr buffer);

        [PreserveSig]
        int GetCurrentSample([Out] out IMediaSample sample);

        /// <summary>
        /// whichMethodToCallback 0 selects SampleCB and 1 selects BufferCB.
        /// </summary>
        [PreserveSig]
        int SetCallback([In] ISampleGrabberCB callback, [In] int whichMethodToCallback);
    }

    [ComImport, Guid("0579154A-2B53-4994-B0D0-E773148EFF85"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ISampleGrabberCB
    {
        [PreserveSig]
        int SampleCB([In] double sampleTime, [In] IMediaSample sample);

        /// <summary>
        /// The buffer belongs to the grabber and is valid only during the call.
        /// </summary>
        [PreserveSig]
        int BufferCB([In] double sampleTime, [In] IntPtr buffer, [In] int length);
    }

    [ComImport, Guid("56a8689a-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IMediaSample
    {
        [PreserveSig]
        int GetPointer([Out] out IntPtr buffer);

        /// <summary>
        /// Returns the size itself rather than an HRESULT.
        /// </summary>
        [PreserveSig]
        int GetSize();

        [PreserveSig]
        int GetTime([Out] out long start, [Out] out long end);

        [PreserveSig]
        int SetTime([In] DsLong start, [In] DsLong end);

        /// <summary>
        /// Returns S_OK (0) for a sync point and S_FALSE (1) otherwise.
        /// </summary>
        [PreserveSig]
        int IsSyncPoint();

        [PreserveSig]
        int SetSyncPoint([In, MarshalAs(UnmanagedType.Bool)] bool isSyncPoint);

        [PreserveSig]
        int IsPreroll();

        [PreserveSig]
        int SetPreroll([In, MarshalAs(UnmanagedType.Bool)] bool isPreroll);

        /// <summary>
        /// Returns the length of valid data directly, not an HRESULT.
        /// </summary>
        [PreserveSig]
        int GetActualDataLength();

        [PreserveSig]
        int SetActualDataLength([In] int length);
    }

    [ComImport, Guid("29840822-5B84-11D0-BD3B-00A0C911CE86"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICreateDevEnum
    {
        [PreserveSig]
        int CreateClassEnumerator([In, MarshalAs(UnmanagedType.LPStruct)] Guid category, [Out] out IEnumMoniker enumMoniker, [In] CDef flags);
    }

    [ComImport, Guid("55272A00-42CB-11CE-8135-00AA004BB851"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IPropertyBag
    {
        /// <summary>
        /// UnmanagedType.Struct marshals the returned VARIANT into an object; errorLog may be null.
        /// </summary>
        [PreserveSig]
        int Read([In, MarshalAs(UnmanagedType.LPWStr)] string propertyName, [Out, MarshalAs(UnmanagedType.Struct)] out object value, [In, MarshalAs(UnmanagedType.Interface)] object errorLog);
    }

    [ComImport, Guid("C6E13340-30AC-11d0-A18C-00A0C9118956"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IAMStreamConfig
    {
        [PreserveSig]
        int SetFormat([In] AMMediaType mediaType);

        /// <summary>
        /// The returned format block has to be freed afterwards, as AMMediaType.Free does.
        /// </summary>
        [PreserveSig]
        int GetFormat([Out] out AMMediaType mediaType);
    }

    /// <summary>
    /// The output pin of the generic sample source filter (PEBImageSourceFilter), a native filter
    /// registered on the user's machine: it takes its format and a callback that fills each sample.
    /// </summary>
    [ComImport, Guid("CE50FFF9-1BA8-4788-8131-BDE7D4FFC27F"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IPEBImageSampleConfig
    {
        [PreserveSig]
        int SetMediaTypeFromBitmap([In] ref BitmapInfoHeader bmi, [In] long frameDuration);

        [PreserveSig]
        int SetMediaType([In] AMMediaType mediaType);

        [PreserveSig]
        int SetMediaTypeEx([In] AMMediaType mediaType, [In] int bufferSize);

        [PreserveSig]
        int SetBitmapCB([In] IPEBImageSampleCB callback);
    }

    [ComImport, Guid("33B9EE57-1067-45fa-B12D-C37517F09FC0"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IPEBImageSampleCB
    {
        [PreserveSig]
        int SampleCallback([In] IMediaSample sample);
    }
}
