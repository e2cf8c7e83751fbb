/*
 * Turns each buffer the sample grabber delivers into a managed copy and raises Grabbed with it,
 * stamped from the sample time in seconds.
 */
using System;
using System.Runtime.InteropServices;

namespace BelraRio.Media.DirectShow
{
    /// <summary>
    /// Receives the sample grabber's buffers (mode 1) and raises Grabbed with a copy of each.
    /// </summary>
    internal class SampleGrabberCallback : ISampleGrabberCB
    {
        public event EventHandler<SampleGrabberEventArgs> Grabbed;

        public int SampleCB(double sampleTime, IMediaSample sample)
        {
            return 0;
        }

        public int BufferCB(double sampleTime, IntPtr buffer, int length)
        {
            byte[] data = new byte[length];
            // Copies first, since the native buffer is gone once BufferCB returns.
            Marshal.Copy(buffer, data, 0, length);
            if (Grabbed != null)
                Grabbed(this, new SampleGrabberEventArgs(TimeSpan.FromSeconds(sampleTime), data));
            return 0;
        }
    }

    internal class SampleGrabberEventArgs : EventArgs
    {
        public SampleGrabberEventArgs(TimeSpan time, byte[] data)
        {
            Time = time;
            Data = data;
        }

        public TimeSpan Time { get; private set; }
        public byte[] Data { get; private set; }
    }
}
