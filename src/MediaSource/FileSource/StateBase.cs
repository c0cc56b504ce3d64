/*
 * Common base of all FileMediaSource states. It keeps no data of its own: every property reads or
 * writes fields on Context, so position, volume, speed ratio and aspect ratio survive transitions,
 * and the info properties read Context.StreamInfo as last filled by the native player. The virtual
 * commands default to doing nothing and speed changes default to false. A seek is stored and
 * flagged for PlayingState, and a media-ended report moves to MediaEndedState. Concrete states
 * override only what they handle and must supply Accept, SwitchOff, Status and Close.
 */
#region

using System;
using NativePlayerWrap;

#endregion

namespace MediaSourcePlayer.MediaSource.FileSource
{
    partial class FileMediaSource
    {
        private abstract class StateBase : IMediaSource
        {
            #region Fields

            private const int INITIAL_FRAME_WIDTH = 320;
            private const int INITIAL_FRAME_HEIGHT = 240;

            /// <summary>
            /// The owning source; as nested classes, the states reach its private fields and GoTo
            /// methods through it.
            /// </summary>
            protected readonly FileMediaSource Context;

            #endregion

            #region Constructor

            protected StateBase(FileMediaSource context)
            {
                Context = context;
            }

            #endregion

            /// <summary>
            /// Called by the CurrentState setter after this state is installed and StateChanged has
            /// been raised; it may itself call a GoTo method.
            /// </summary>
            public abstract void Accept();

            #region Implementation of IMediaSource

            #region Info

            public virtual TimeSpan NaturalDuration
            {
                get { return Context.StreamInfo.NaturalDuration; }
            }

            public virtual TimeSpan Position
            {
                get { return Context._position; }
                protected set { Context._position = value; }
            }

            public int Fps
            {
                get { return Context.StreamInfo.Fps; }
            }

            public virtual FrameSize OriginalFrameSize
            {
                get { return Context.StreamInfo.FrameSize; }
            }

            public abstract MediaSourceStatus Status { get; }
            public virtual uint Bitrate { get { return Context.StreamInfo.Bitrate; } }
            public virtual BitrateType BitrateType { get { return Context.StreamInfo.BitrateType; } }
            public virtual CodecType CodecType { get { return Context.StreamInfo.CodecType; } }
            public virtual ContainerType ContainerType { get { return Context.StreamInfo.ContainerType; } }

            public virtual bool HasVideo { get { return Context.StreamInfo.HasVideo; } }
            public virtual bool HasAudio { get { return Context.StreamInfo.HasAudio; } }

            public virtual double SpeedRatio
            {
                get { return Context._speedRatio; }

                set { Context._speedRatio = value; }
            }

            public virtual double Volume
            {
                get { return Context._volume; }

                set
                {
                    Context._volume = value;
                    // Scaled to a byte: 0.5 gives 127.5, which Convert.ToByte rounds to the even
                    // 128, and 1.0 gives 255.
                    Byte vol = Convert.ToByte(255 * Context._volume);
                    NativePlayer.SetVolume(Context.PlayerIntPtr, vol);
                }
            }

            public virtual bool IsSoundEnabled
            {
                get { return Context._isSoundEnabled; }

                set
                {
                    Context._isSoundEnabled = value;

                    // The flag is stored even when no player exists; the native call needs a live
                    // handle.
                    if (Context.PlayerIntPtr == IntPtr.Zero)
                        return;

                    NativePlayer.SwitchSound(Context.PlayerIntPtr, Context._isSoundEnabled);
                }
            }

            #endregion

            /// <summary>
            /// Default seek, used by PausedState as the one state that does not override it. The
            /// position is only recorded, and the flag makes PlayingState.Accept send it once
            /// playback resumes.
            /// </summary>
            public virtual void SetPosition(UInt32 position)
            {
                Context._position = TimeSpan.FromMilliseconds(position);
                Context.NeedToUpdatePosition = true;
            }

            /// <summary>
            /// Reached from OnMediaEndedCallback; ClosedState overrides it to ignore the report.
            /// </summary>
            public virtual void ProcessMediaEnded()
            {
                Context.GoToEndedState();
            }

            public abstract void SwitchOff();

            #region Methods

            #region BitmapSource

            public virtual IntPtr SurfacePtr
            {
                get { return IntPtr.Zero; }
            }

            #endregion

            public virtual void Open(IntPtr windowHandle) { }
            public virtual void Play() { }

            public virtual void ShowNextFrame() { }
            public virtual void ShowPrevFrame() { }
            public virtual bool IncreasePlaybackSpeed() { return false; }
            public virtual bool DecreasePlaybackSpeed() { return false; }
            public virtual void Pause() { }
            public virtual void Resume() { }
            public virtual void Refresh() { }
            public virtual void Stop() { }
            public abstract void Close();

            /// <summary>
            /// Both names are validated before the handle check. Bad arguments therefore throw even
            /// with no player, while a valid request with no player returns without doing anything.
            /// </summary>
            public void SaveSnapshoot(string directoryPath, string fileName)
            {
                if (string.IsNullOrWhiteSpace(directoryPath))
                {
                    throw new ArgumentException("directoryPath");
                }

                if (string.IsNullOrWhiteSpace(fileName))
                {
                    throw new ArgumentException("fileName");
                }

                if (Context.PlayerIntPtr == IntPtr.Zero)
                {
                    return;
                }

                NativePlayer.SaveSnapshoot(Context.PlayerIntPtr, directoryPath, fileName);
            }

            #endregion

            public event EventHandler StateChanged;

            public event EventHandler PositionChanged;

            public event EventHandler StreamInfoCahnged;

            public event EventHandler MediaEnded;

            public event EventHandler MediaOpened;

            /// <summary>
            /// Stored on Context even with no player. OpeningState reassigns it after creating a
            /// player so the native stretch mode matches the stored choice.
            /// </summary>
            public bool IsOriginalAspectRatio
            {
                get
                {
                    return Context._isOriginalAspectRatio;
                }

                set
                {
                    Context._isOriginalAspectRatio = value;
                    if (Context.PlayerIntPtr == IntPtr.Zero)
                        return;

                    NativePlayer.SetStretchMode(Context.PlayerIntPtr, Context._isOriginalAspectRatio);
                }
            }

            #endregion

            public virtual void Dispose() { }

            /// <summary>
            /// Reads the native playback position in milliseconds into Context._position through
            /// the protected Position setter, then raises PositionChanged on a separate thread.
            /// Used after frame steps and on each PlayingState timer tick.
            /// </summary>
            protected void UpdateCurrentPlaybackPosition()
            {
                Position = TimeSpan.FromMilliseconds(NativePlayer.GetPlaybackPosition(Context.PlayerIntPtr));
                Context.RaisePositionChangedAsync();
            }
        }
    }
}
