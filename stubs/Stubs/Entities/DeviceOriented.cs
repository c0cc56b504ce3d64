/*
 * Stand-in for the device entities library (Entities.DeviceOriented): the stream of a device that
 * StreamMediaSource reads, and the types that TcpRetranslatorStream names, with the members they use.
 */
using System;

namespace Entities.DeviceOriented
{
    public interface IStream
    {
        int DeviceVendorType { get; }
        ImageSize ImageSize { get; }
        byte FrameRate { get; }
        StreamStatuses Status { get; }

        event EventHandler<FrameDataEventArgs> NewFrameData;
        event EventHandler<StreamStatusChangedEventArgs> StreamStatusChanged;
    }

    public enum StreamStatuses
    {
        Recording
    }

    public enum EncodeModes
    {
        Pal
    }

    public enum AudioEncodeModes
    {
        Off
    }

    public enum BitRateTypes
    {
        CBR
    }

    public enum StreamTypes
    {
        Main
    }

    public class Channel
    {
    }

    public class FilePlayer
    {
    }

    public class ImageSize
    {
        public ImageSize(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; private set; }
        public int Height { get; private set; }
    }

    /// <summary>
    /// A piece of the stream's bytes; the buffer is valid only while the event runs.
    /// </summary>
    public class FrameDataEventArgs : EventArgs
    {
        public FrameDataEventArgs(IntPtr buffer, uint bufferSize, int frameType)
        {
            Buffer = buffer;
            BufferSize = bufferSize;
        }

        public IntPtr Buffer { get; private set; }
        public uint BufferSize { get; private set; }
    }

    public class StreamStatusChangedEventArgs : EventArgs
    {
        public StreamStatusChangedEventArgs(StreamStatuses streamStatus, StreamStatuses previousStatus, Exception error)
        {
            StreamStatus = streamStatus;
        }

        public StreamStatuses StreamStatus { get; private set; }
    }
}
