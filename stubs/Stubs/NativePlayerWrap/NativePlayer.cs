/*
 * Stand-in for the native decoder and renderer that NativePlayerWrap wraps. It plays YUV4MPEG2
 * (.y4m) files, the plain uncompressed format, so all it reports is computed from the file: the
 * position runs on a clock, snapshots are grey-scale PNG files of the current frame's Y plane.
 * It plays no sound and draws into no window: volume, sound and stretch mode are only kept.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace NativePlayerWrap
{
    public static class NativePlayer
    {
        public delegate void MediaEndedCallback();

        private const double MinSpeed = 1.0 / 8;
        private const double MaxSpeed = 8;

        private static readonly Dictionary<IntPtr, Player> Players = new Dictionary<IntPtr, Player>();
        private static int _lastHandle;

        public static IntPtr GetPlayer(string filePath, int vendorId, byte[] initBytes,
            MediaEndedCallback mediaEndedCallback, IntPtr windowHandle)
        {
            var player = Player.Open(filePath, mediaEndedCallback);
            if (player == null)
                return IntPtr.Zero;
            var handle = new IntPtr(Interlocked.Increment(ref _lastHandle));
            lock (Players)
                Players[handle] = player;
            return handle;
        }

        public static void ReleasePlayer(IntPtr player)
        {
            Run(player, p => p.Stop());
            lock (Players)
                Players.Remove(player);
        }

        public static bool GetStreamInfo(IntPtr player, StreamInfo info)
        {
            return Run(player, p => p.Describe(info));
        }

        public static bool Play(IntPtr player)
        {
            return Run(player, p => p.Play());
        }

        public static bool Pause(IntPtr player)
        {
            return Run(player, p => p.Pause());
        }

        public static bool Stop(IntPtr player)
        {
            return Run(player, p => p.Stop());
        }

        public static bool SetVolume(IntPtr player, byte volume)
        {
            return Run(player, p => { p.Volume = volume; return true; });
        }

        public static bool SwitchSound(IntPtr player, bool enabled)
        {
            return Run(player, p => { p.IsSoundEnabled = enabled; return true; });
        }

        public static bool SetStretchMode(IntPtr player, bool originalAspectRatio)
        {
            return Run(player, p => { p.IsOriginalAspectRatio = originalAspectRatio; return true; });
        }

        public static bool SaveSnapshoot(IntPtr player, string directoryPath, string fileName)
        {
            return Run(player, p => p.SaveSnapshoot(Path.Combine(directoryPath, fileName + ".png")));
        }

        /// <summary>
        /// The position in milliseconds.
        /// </summary>
        public static uint GetPlaybackPosition(IntPtr player)
        {
            uint position = 0;
            Run(player, p => { position = (uint)p.Position; return true; });
            return position;
        }

        public static bool SetPlaybackPosition(IntPtr player, uint position)
        {
            return Run(player, p => p.Seek(position));
        }

        public static bool IncreasePlaybackSpeed(IntPtr player)
        {
            return Run(player, p => p.ChangeSpeed(2));
        }

        public static bool DecreasePlaybackSpeed(IntPtr player)
        {
            return Run(player, p => p.ChangeSpeed(0.5));
        }

        public static bool MoveToNextFrame(IntPtr player)
        {
            return Run(player, p => p.Step(1));
        }

        public static bool MoveToPreviousFrame(IntPtr player)
        {
            return Run(player, p => p.Step(-1));
        }

        /// <summary>
        /// Runs a call on the handle's player, one call at a time; false for an unknown handle.
        /// </summary>
        private static bool Run(IntPtr handle, Func<Player, bool> call)
        {
            lock (Players)
            {
                Player player;
                return Players.TryGetValue(handle, out player) && call(player);
            }
        }

        private class Player
        {
            private readonly string _path;
            private readonly Y4mHeader _header;
            private readonly List<long> _frameOffsets;
            private readonly long _fileSize;
            private readonly MediaEndedCallback _mediaEndedCallback;
            private readonly Stopwatch _clock = new Stopwatch();
            private readonly Timer _endTimer;
            private double _startPosition;
            private double _speed = 1;

            public byte Volume;
            public bool IsSoundEnabled;
            public bool IsOriginalAspectRatio;

            private Player(string path, Y4mHeader header, List<long> frameOffsets, long fileSize,
                MediaEndedCallback mediaEndedCallback)
            {
                _path = path;
                _header = header;
                _frameOffsets = frameOffsets;
                _fileSize = fileSize;
                _mediaEndedCallback = mediaEndedCallback;
                _endTimer = new Timer(CheckEnd);
            }

            /// <summary>
            /// Reads the header and finds every whole frame; null for a file it can't play.
            /// </summary>
            public static Player Open(string path, MediaEndedCallback mediaEndedCallback)
            {
                try
                {
                    using (var file = File.OpenRead(path))
                    {
                        var header = Y4mHeader.Parse(ReadLine(file) ?? "");
                        if (header == null)
                            return null;
                        var frameOffsets = new List<long>();
                        string tag;
                        while ((tag = ReadLine(file)) != null && tag.StartsWith("FRAME")
                               && file.Position + header.FrameBytes <= file.Length)
                        {
                            frameOffsets.Add(file.Position);
                            file.Seek(header.FrameBytes, SeekOrigin.Current);
                        }
                        return new Player(path, header, frameOffsets, file.Length, mediaEndedCallback);
                    }
                }
                catch (Exception)
                {
                    return null;
                }
            }

            private static string ReadLine(Stream file)
            {
                var line = new StringBuilder();
                int b;
                while ((b = file.ReadByte()) != '\n')
                {
                    if (b < 0)
                        return null;
                    line.Append((char)b);
                }
                return line.ToString();
            }

            private double Duration
            {
                get { return _frameOffsets.Count * _header.FrameMilliseconds; }
            }

            public double Position
            {
                get { return Math.Min(_startPosition + _clock.Elapsed.TotalMilliseconds * _speed, Duration); }
            }

            private int CurrentFrame
            {
                get { return Math.Min((int)(Position / _header.FrameMilliseconds + 1e-6), _frameOffsets.Count - 1); }
            }

            public bool Describe(StreamInfo info)
            {
                info.NaturalDuration = TimeSpan.FromMilliseconds(Duration);
                info.FrameSize = new FrameSize((uint)_header.Width, (uint)_header.Height);
                info.Fps = _header.Fps;
                info.Bitrate = Duration > 0 ? (uint)(_fileSize * 8000 / Duration) : 0;
                info.BitrateType = BitrateType.Constant;
                info.CodecType = CodecType.RawYuv;
                info.ContainerType = ContainerType.Y4m;
                info.HasVideo = true;
                info.HasAudio = false;
                return true;
            }

            public bool Play()
            {
                if (!_clock.IsRunning)
                {
                    _clock.Restart();
                    _endTimer.Change(10, 10);
                }
                return true;
            }

            public bool Pause()
            {
                return MoveTo(Position, false);
            }

            public bool Stop()
            {
                return MoveTo(0, false);
            }

            public bool Seek(double position)
            {
                return position <= Duration && MoveTo(position, _clock.IsRunning);
            }

            /// <summary>
            /// Doubles or halves the speed; false at a bound, where it stays.
            /// </summary>
            public bool ChangeSpeed(double factor)
            {
                double speed = _speed * factor;
                if (speed < MinSpeed || speed > MaxSpeed)
                    return false;
                MoveTo(Position, _clock.IsRunning);
                _speed = speed;
                return true;
            }

            public bool Step(int frames)
            {
                int frame = CurrentFrame + frames;
                if (frame < 0 || frame >= _frameOffsets.Count)
                    return false;
                return MoveTo(frame * _header.FrameMilliseconds, _clock.IsRunning);
            }

            public bool SaveSnapshoot(string path)
            {
                if (_frameOffsets.Count == 0)
                    return false;
                var luma = new byte[_header.Width * _header.Height];
                using (var file = File.OpenRead(_path))
                {
                    file.Seek(_frameOffsets[CurrentFrame], SeekOrigin.Begin);
                    file.ReadExactly(luma);
                }
                GreyPng.Save(path, _header.Width, _header.Height, luma);
                return true;
            }

            private bool MoveTo(double position, bool running)
            {
                _startPosition = position;
                _clock.Reset();
                if (running)
                    _clock.Start();
                else
                    _endTimer.Change(Timeout.Infinite, Timeout.Infinite);
                return true;
            }

            /// <summary>
            /// At the end of the file playing stops and the callback is called once, on the timer's
            /// thread.
            /// </summary>
            private void CheckEnd(object state)
            {
                lock (Players)
                {
                    if (!_clock.IsRunning || Position < Duration)
                        return;
                    MoveTo(Duration, false);
                }
                _mediaEndedCallback();
            }
        }
    }
}
