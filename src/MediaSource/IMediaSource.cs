/*
 * Contract for a playable media source: it is opened against a window handle, then driven by play,
 * pause, resume, stop, frame stepping, seeking and speed changes, and it can save a snapshot to a
 * directory. It reports duration, position, codec, container, bitrate and frame size, and raises
 * events when state, position or stream info change, when media opens and when it ends. Sources
 * are disposable.
 */
using NativePlayerWrap;
using System;

namespace MediaSourcePlayer.MediaSource
{
    public delegate void DecodeAttemptEventDelegate();

    public interface IMediaSource:IDisposable
    {
        TimeSpan NaturalDuration { get; }
        TimeSpan Position { get; }
        int Fps { get; }
        void SetPosition(uint position);
        FrameSize OriginalFrameSize { get; }
        uint Bitrate { get; }
        BitrateType BitrateType { get; }

        CodecType CodecType { get; }
        ContainerType ContainerType { get; }
        bool HasVideo { get; }
        bool HasAudio { get; }
        double SpeedRatio { get; set; }
        MediaSourceStatus Status { get; }
        double Volume { get; set; }
        bool IsSoundEnabled { get; set; }
        bool IsOriginalAspectRatio { get; set; }
        void Open(IntPtr windowHandle);
        void Play();
        void ShowNextFrame();
        void ShowPrevFrame();
        bool IncreasePlaybackSpeed();
        bool DecreasePlaybackSpeed();
        void Pause();
        void Resume();
        void Refresh();
        void Stop();

        void Close();

        void SaveSnapshoot(string directoryPath, string fileName);

        event EventHandler StateChanged;
        event EventHandler PositionChanged;
        event EventHandler StreamInfoCahnged;
        event EventHandler MediaEnded;
        event EventHandler MediaOpened;
    }
}
