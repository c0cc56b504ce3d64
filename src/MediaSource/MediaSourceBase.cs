/*
 * Declares the playback controls, media details and events that media sources share, leaving most
 * of them abstract for subclasses to implement. Subclasses report changes by calling the protected
 * Raise methods, which fire the matching event with this object as sender. The class also starts
 * every source with a non-null StreamInfo and makes Resume fall back to Play by default.
 */
#region

using System;
using NativePlayerWrap;

#endregion

namespace MediaSourcePlayer.MediaSource
{
    /// <summary>
    /// Base of the media sources: the values and events that FileMediaSource and StreamMediaSource
    /// share, and the members each of them implements.
    /// </summary>
    public abstract class MediaSourceBase : IMediaSource
    {
        #region Fields

        protected TimeSpan _position;
        protected double _speedRatio;
        protected double _volume;
        protected bool _isSoundEnabled;

        #endregion

        /// <summary>
        /// Starts as an empty instance, so subclasses can read its fields before any real stream
        /// details arrive without checking for null.
        /// </summary>
        protected StreamInfo StreamInfo { get; set; } = new StreamInfo();

        #region Implementation of IMediaSource

        public abstract TimeSpan NaturalDuration { get; }
        public abstract TimeSpan Position { get; }
        public abstract int Fps { get; }
        public abstract void SetPosition(uint position);
        public abstract FrameSize OriginalFrameSize { get; }
        public abstract uint Bitrate { get; }
        public abstract BitrateType BitrateType { get; }
        public abstract CodecType CodecType { get; }
        public abstract ContainerType ContainerType { get; }
        public abstract bool HasVideo { get; }
        public abstract bool HasAudio { get; }
        public abstract double SpeedRatio { get; set; }
        public abstract MediaSourceStatus Status { get; }
        public abstract double Volume { get; set; }
        public abstract bool IsSoundEnabled { get; set; }
        public abstract bool IsOriginalAspectRatio { get; set; }

        public abstract void Open(IntPtr windowHandle);
        public abstract void Play();
        public abstract void ShowNextFrame();
        public abstract void ShowPrevFrame();
        public abstract bool IncreasePlaybackSpeed();
        public abstract bool DecreasePlaybackSpeed();
        public abstract void Pause();

        /// <summary>
        /// Resuming is the same call as Play unless a subclass overrides it; override it where
        /// continuing after a pause must differ from starting.
        /// </summary>
        public virtual void Resume()
        {
            Play();
        }

        public abstract void Refresh();
        public abstract void Stop();
        public abstract void Close();
        public abstract void SaveSnapshoot(string directoryPath, string fileName);
        public abstract void Dispose();

        /// <summary>
        /// Each event carries only EventArgs.Empty, so handlers read the new state from the
        /// properties.
        /// </summary>
        public event EventHandler StateChanged;
        public event EventHandler PositionChanged;
        public event EventHandler StreamInfoCahnged;
        public event EventHandler MediaEnded;
        public event EventHandler MediaOpened;

        #endregion

        #region Raise events

        protected void RaiseStateChanged()
        {
            Raise(StateChanged);
        }

        protected void RaisePositionChanged()
        {
            Raise(PositionChanged);
        }

        protected void RaiseStreamInfoCahnged()
        {
            Raise(StreamInfoCahnged);
        }

        protected void RaiseMediaEnded()
        {
            Raise(MediaEnded);
        }

        protected void RaiseMediaOpened()
        {
            Raise(MediaOpened);
        }

        /// <summary>
        /// The delegate is copied in as an argument, so handlers added or removed during the call
        /// don't affect it. Handlers run on the caller's thread, and one that throws stops the rest
        /// and passes the exception to the subclass.
        /// </summary>
        private void Raise(EventHandler handler)
        {
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        #endregion
    }
}
