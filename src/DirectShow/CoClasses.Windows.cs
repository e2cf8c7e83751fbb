using System.Runtime.InteropServices;

namespace BelraRio.Media.DirectShow
{
    /// <summary>
    /// The DirectShow co-classes, created through COM. Compiled on Windows only; elsewhere the
    /// stand-in in stubs/ defines classes of the same names.
    /// </summary>
    [ComImport, Guid("e436ebb3-524f-11ce-9f53-0020af0ba770")]
    public class FilterGraph
    {
    }

    [ComImport, Guid("BF87B6E1-8C27-11d0-B3F0-00AA003761C5")]
    public class CaptureGraphBuilder2
    {
    }

    [ComImport, Guid("C1F400A0-3F08-11d3-9F0B-006008039E37")]
    public class SampleGrabber
    {
    }

    [ComImport, Guid("62BE5D10-60EB-11d0-BD3B-00A0C911CE86")]
    public class CreateDevEnum
    {
    }

    /// <summary>
    /// The generic sample source filter, a native filter registered on the user's machine.
    /// </summary>
    [ComImport, Guid("6F7BCF72-D0C2-4449-BE0E-B12F580D056D")]
    public class PEBImageSourceFilter
    {
    }
}
