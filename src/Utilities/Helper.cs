namespace BelraRio.Utilities
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Guard clauses and COM helpers shared by the media classes.
    /// </summary>
    internal static class Helper
    {
        public static void ThrowIf(bool condition, string message)
        {
            if (condition)
                throw new InvalidOperationException(message);
        }

        public static void ThrowIfNull(object value, string message)
        {
            ThrowIf(value == null, message);
        }

        /// <summary>
        /// Throws for a failing HRESULT only; success codes such as S_FALSE pass.
        /// </summary>
        public static void COMThrow(int hr)
        {
            if (hr < 0)
                Marshal.ThrowExceptionForHR(hr);
        }

        /// <summary>
        /// Releases a runtime callable wrapper; null and managed objects are left alone.
        /// </summary>
        public static void COMRelease(object o)
        {
            if (o != null && Marshal.IsComObject(o))
                Marshal.ReleaseComObject(o);
        }
    }
}
