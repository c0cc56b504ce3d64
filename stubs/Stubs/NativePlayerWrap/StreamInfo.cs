/*
 * Stand-in for the types of the native player wrapper (NativePlayerWrap) that describe a stream.
 * StreamInfo keeps a sequential layout: the decoder process sends it as bytes over its pipe.
 */
using System;
using System.Runtime.InteropServices;

namespace NativePlayerWrap
{
    public enum BitrateType
    {
        Unknown,
        Constant
    }

    public enum CodecType
    {
        Unknown,
        RawYuv
    }

    public enum ContainerType
    {
        Unknown,
        Y4m
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FrameSize
    {
        public uint Width;
        public uint Height;

        public FrameSize(uint width, uint height)
        {
            Width = width;
            Height = height;
        }

        /// <summary>
        /// Width over height; NaN while the size is unknown.
        /// </summary>
        public double AspectRatio
        {
            get { return Width == 0 || Height == 0 ? double.NaN : (double)Width / Height; }
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public class StreamInfo
    {
        public TimeSpan NaturalDuration;
        public FrameSize FrameSize;
        public int Fps;
        public uint Bitrate;
        public BitrateType BitrateType;
        public CodecType CodecType;
        public ContainerType ContainerType;
        public bool HasVideo;
        public bool HasAudio;
    }
}
