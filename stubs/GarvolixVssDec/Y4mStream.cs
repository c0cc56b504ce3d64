/*
 * Part of the GarvolixVssDec stand-in: reads a YUV4MPEG2 stream from the pieces it is fed, keeps
 * the last whole frame, and measures the bitrate from the bytes received per second.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using NativePlayerWrap;

namespace GarvolixVssDec
{
    internal class Y4mStream
    {
        private readonly Stopwatch _sinceLastInfo = Stopwatch.StartNew();
        private byte[] _pending = new byte[0];
        private int _pendingLength;
        private long _bytesSinceLastInfo;
        private Y4mHeader _header;
        private byte[] _lastFrameLuma;

        public void Feed(byte[] data, int count)
        {
            lock (this)
            {
                _bytesSinceLastInfo += count;
                if (_pending.Length < _pendingLength + count)
                    Array.Resize(ref _pending, 2 * (_pendingLength + count));
                Buffer.BlockCopy(data, 0, _pending, _pendingLength, count);
                _pendingLength += count;
                int used = 0, taken;
                while ((taken = Take(_pending.AsSpan(used, _pendingLength - used))) > 0)
                    used += taken;
                Buffer.BlockCopy(_pending, used, _pending, 0, _pendingLength - used);
                _pendingLength -= used;
            }
        }

        /// <summary>
        /// Reads the header or one frame from the front of the data; returns the bytes it used, 0
        /// while it needs more.
        /// </summary>
        private int Take(ReadOnlySpan<byte> data)
        {
            int lineEnd = data.IndexOf((byte)'\n');
            if (lineEnd < 0)
                return 0;
            if (_header == null)
            {
                _header = Y4mHeader.Parse(Encoding.ASCII.GetString(data.Slice(0, lineEnd)));
                return lineEnd + 1;
            }
            // Bytes dropped while the source was paused leave the stream inside a frame: skip to
            // the next frame tag.
            int tag = data.IndexOf("FRAME"u8);
            if (tag != 0)
                return tag > 0 ? tag : Math.Max(data.Length - 4, 0);
            if (data.Length < lineEnd + 1 + _header.FrameBytes)
                return 0;
            _lastFrameLuma = data.Slice(lineEnd + 1, _header.Width * _header.Height).ToArray();
            return lineEnd + 1 + _header.FrameBytes;
        }

        /// <summary>
        /// The stream's details as StreamInfo bytes; the fps is -1 until the header is read.
        /// </summary>
        public byte[] Describe()
        {
            var info = new StreamInfo { Fps = -1, CodecType = CodecType.RawYuv, ContainerType = ContainerType.Y4m };
            lock (this)
            {
                if (_header != null)
                {
                    info.FrameSize = new FrameSize((uint)_header.Width, (uint)_header.Height);
                    info.Fps = _header.Fps;
                }
                info.HasVideo = _lastFrameLuma != null;
                info.Bitrate = (uint)(_bytesSinceLastInfo * 8 / Math.Max(_sinceLastInfo.Elapsed.TotalSeconds, 0.001));
                _bytesSinceLastInfo = 0;
                _sinceLastInfo.Restart();
            }
            var bytes = new byte[Marshal.SizeOf(typeof(StreamInfo))];
            var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            Marshal.StructureToPtr(info, handle.AddrOfPinnedObject(), false);
            handle.Free();
            return bytes;
        }

        public void SaveSnapshoot(string directoryPath, string fileName)
        {
            lock (this)
            {
                if (_lastFrameLuma != null)
                    GreyPng.Save(Path.Combine(directoryPath, fileName + ".png"), _header.Width, _header.Height, _lastFrameLuma);
            }
        }
    }
}
