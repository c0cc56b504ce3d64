/*
 * Media source for a file, built as a state machine. Every public property and command is
 * forwarded to CurrentState, one of a fixed set of nested state objects built once in the
 * constructor. These states share this instance's fields, such as the player handle, position,
 * volume and stream info. States move the source on by calling the private GoTo methods, which go
 * through the CurrentState setter so that the old state is switched off and the new one's Accept
 * runs; that Accept may itself make the next transition. Open, Play, Pause, Stop, Close and the
 * frame and speed commands are serialized on ActionsLockObject, while the native media-ended
 * callback and the playing timer reach the states without it.
 */
#region

using System;
using System.Runtime.InteropServices;
using System.Threading;
using API;
using NativePlayerWrap;
using JALTEVIK.Utils.Logger;

#endregion

namespace MediaSourcePlayer.MediaSource.FileSource
{
    /// <summary>
    /// Провайдер медиапотока. Реализация положения на состояниях.
    /// </summary>
    public partial class FileMediaSource : MediaSourceBase
    {
        #region Fields

        private readonly Logger _logger = new Logger();
        /// <summary>
        /// Handle of the native player. OpeningState sets it, and ClosedState and ErrorState zero
        /// it when they release it; IntPtr.Zero means no player exists.
        /// </summary>
        protected IntPtr PlayerIntPtr = IntPtr.Zero;

        /// <summary>
        /// Each command method holds this around its call to CurrentState, so transitions caused by
        /// commands do not interleave. Monitor is reentrant, which lets a state call back into a
        /// command on the same thread.
        /// </summary>
        protected readonly object ActionsLockObject = new object();
        protected readonly object ObjectLock = new object();

        protected readonly string FilePath;

        private IntPtr _windowHandle;
        /// <summary>
        /// Each state is a single instance reused on every visit, so per-state data such as
        /// PlayingState's timer lives across visits.
        /// </summary>
        private StateBase _currentState;
        private ClosedState _closedState;
        private ErrorState _errorState;
        private OpeningState _openingState;
        private PlayingState _playingState;
        private PausedState _pausedState;
        private StoppedState _stoppedState;
        private MediaEndedState _mediaEndedState;

        // should be member variable so that it is not GCed
        protected NativePlayer.MediaEndedCallback MediaEndedCallback;

        protected readonly Vendor Vendor;

        protected UInt32 PrevSendPosition;
        protected bool IsOpen;

        protected bool IsInit;

        // a seek made while paused is applied when play resumes (see PlayingState)
        protected bool NeedToUpdatePosition;

        protected Uri FileUri;

        private bool _isOriginalAspectRatio;

        #endregion

        #region Constructor

        /// <summary>
        /// A new source starts in ClosedState with no native player; nothing is opened until Open
        /// is called.
        /// </summary>
        public FileMediaSource(string filePath, Vendor vendor = null)
        {
            if (vendor == null)
            {
                vendor = Vendor.Unknown;
            }

            FilePath = filePath;
            Vendor = vendor;
            MediaEndedCallback = OnMediaEndedCallback;

            InitStates();
            PreviousState = null;
            // Assigning through the setter runs ClosedState.Accept, which skips the release
            // because PreviousState is still null.
            CurrentState = _closedState;
        }

        #endregion

        #region Private

        private void InitStates()
        {
            _closedState = new ClosedState(this);
            _errorState = new ErrorState(this);
            _openingState = new OpeningState(this);
            _playingState = new PlayingState(this);
            _pausedState = new PausedState(this);
            _stoppedState = new StoppedState(this);
            _mediaEndedState = new MediaEndedState(this);
        }

        #endregion

        #region Overrides of MediaSourceBase

        #region Info
        public override TimeSpan NaturalDuration
        {
            get { return CurrentState.NaturalDuration; }
        }

        public override TimeSpan Position
        {
            get { return CurrentState.Position; }
        }

        public override int Fps { get { return CurrentState.Fps; } }
        public override void SetPosition(UInt32 position)
        {

            // The subtraction is done in double, so a smaller target cannot wrap around. Requests
            // within 10 ms of the stored position are dropped: against 4995, a target of 5000 is
            // ignored while 5020 goes on.
            if (Math.Abs(position - _position.TotalMilliseconds) > 10)
            {
                // Targets past the end are ignored. With a 60000 ms duration, 60001 is dropped and
                // 60000 is accepted; the state then decides whether to seek now or store the
                // value.
                if (position <= (UInt32)NaturalDuration.TotalMilliseconds)
                {
                    CurrentState.SetPosition(position);
                }
            }
        }

        public override bool HasVideo { get { return CurrentState.HasVideo; } }

        public override bool HasAudio { get { return CurrentState.HasAudio; } }

        public override double SpeedRatio
        {
            get { return CurrentState.SpeedRatio; }
            set { CurrentState.SpeedRatio = value; }
        }

        public override FrameSize OriginalFrameSize { get { return CurrentState.OriginalFrameSize; } }

        public override uint Bitrate { get { return CurrentState.Bitrate; } }

        public override BitrateType BitrateType { get { return CurrentState.BitrateType; } }

        public override CodecType CodecType { get { return CurrentState.CodecType; } }
        public override ContainerType ContainerType { get { return CurrentState.ContainerType; } }

        #endregion

        #region State

        private StateBase PreviousState { get; set; }

        /// <summary>
        /// The setter fixes the order of every transition: record the old state, switch it off,
        /// install the new one, raise StateChanged, then call Accept. An Accept that calls a GoTo
        /// method nests a second transition inside the first, which leaves PreviousState pointing
        /// at the intermediate state.
        /// </summary>
        private StateBase CurrentState
        {
            get { return _currentState; }
            set
            {
                PreviousState = _currentState;

                if (_currentState != null)
                {
                    _currentState.SwitchOff();
                }

                _currentState = value;
                RaiseStateChanged();
                _currentState.Accept();
            }
        }


        public override MediaSourceStatus Status
        {
            get { return CurrentState.Status; }
        }



        #endregion

        public override double Volume
        {
            get { return CurrentState.Volume; }

            set
            {
                // Clamped into 0..1 before reaching the state, so 1.5 becomes 1.0 and -0.2 becomes
                // 0. StateBase then scales the value by 255 for the native call.
                double val = value;

                if (val > 1.0)
                {
                    val = 1.0;
                }

                if (val < 0.0)
                {
                    val = 0;
                }

                CurrentState.Volume = val;
            }
        }

        public override bool IsSoundEnabled
        {
            // The getter reads the stored flag directly, while the setter lets the state store it
            // and pass it to the player if one exists.
            get { return _isSoundEnabled; }

            set { CurrentState.IsSoundEnabled = value; }
        }

        #region CommandState

        private void GoToErrorState()
        {
            CurrentState = _errorState;
        }

        private void GoToStoppedState()
        {
            CurrentState = _stoppedState;
        }

        private void GoToClosedState()
        {
            CurrentState = _closedState;
        }

        /// <summary>
        /// OpeningState.Accept finishes synchronously, so by the time RaiseMediaOpened runs the
        /// current state is already StoppedState or ErrorState.
        /// </summary>
        private void GoToOpeningState()
        {
            CurrentState = _openingState;
            RaiseMediaOpened();
        }

        private void GoToPlayingState()
        {
            CurrentState = _playingState;
        }

        private void GoToPausedState()
        {
            CurrentState = _pausedState;
        }

        private void GoToEndedState()
        {
            CurrentState = _mediaEndedState;
        }

        #endregion

        public override void Open(IntPtr windowHandle)
        {
            _windowHandle = windowHandle;

            // lockTaken becomes true only if Enter actually acquired the monitor, so the finally
            // block never exits a lock it does not hold. The other command methods repeat this
            // pattern.
            bool lockTaken = false;

            try
            {
                Monitor.Enter(ActionsLockObject, ref lockTaken);
                // The states do not use this argument. OpeningState takes the window handle from
                // _windowHandle, which was stored above.
                CurrentState.Open(IntPtr.Zero);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(ActionsLockObject);
                }
            }
        }

        public override void Play()
        {
            bool lockTaken = false;

            try
            {
                Monitor.Enter(ActionsLockObject, ref lockTaken);
                CurrentState.Play();
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(ActionsLockObject);
                }
            }
        }

        public override void ShowNextFrame()
        {
            bool lockTaken = false;

            try
            {
                Monitor.Enter(ActionsLockObject, ref lockTaken);
                // PlayingState handles this by pausing and then calling ShowNextFrame again on
                // this object. The nested Monitor.Enter succeeds because this thread already owns
                // the lock.
                CurrentState.ShowNextFrame();
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(ActionsLockObject);
                }
            }
        }

        public override void ShowPrevFrame()
        {
            bool lockTaken = false;

            try
            {
                Monitor.Enter(ActionsLockObject, ref lockTaken);
                CurrentState.ShowPrevFrame();
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(ActionsLockObject);
                }
            }
        }

        public override bool IncreasePlaybackSpeed()
        {
            bool lockTaken = false;
            bool result;

            try
            {
                Monitor.Enter(ActionsLockObject, ref lockTaken);

                // Only PlayingState calls the native speed functions; every other state returns
                // false through StateBase.
                result = CurrentState.IncreasePlaybackSpeed();
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(ActionsLockObject);
                }
            }

            return result;
        }

        public override bool DecreasePlaybackSpeed()
        {
            bool lockTaken = false;
            bool result;

            try
            {
                Monitor.Enter(ActionsLockObject, ref lockTaken);

                result = CurrentState.DecreasePlaybackSpeed();
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(ActionsLockObject);
                }
            }

            return result;
        }

        public override void Pause()
        {
            bool lockTaken = false;

            try
            {
                Monitor.Enter(ActionsLockObject, ref lockTaken);
                CurrentState.Pause();
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(ActionsLockObject);
                }
            }
        }

        public override void Refresh()
        {
            bool lockTaken = false;

            try
            {
                Monitor.Enter(ActionsLockObject, ref lockTaken);
                CurrentState.Refresh();
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(ActionsLockObject);
                }
            }
        }

        public override void Stop()
        {
            bool lockTaken = false;

            try
            {
                Monitor.Enter(ActionsLockObject, ref lockTaken);
                CurrentState.Stop();
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(ActionsLockObject);
                }
            }
        }

        public override void Close()
        {
            bool lockTaken = false;

            try
            {
                Monitor.Enter(ActionsLockObject, ref lockTaken);
                // From Playing, Paused, Stopped or MediaEnded this moves to ClosedState, which
                // releases the native player. From Closed, Opening, Error or Buffering it does
                // nothing.
                CurrentState.Close();
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(ActionsLockObject);
                }
            }
        }

        public override void SaveSnapshoot(string directoryPath, string fileName)
        {

            // StateBase validates both arguments first, so an empty name throws even when no
            // player is open.
            CurrentState.SaveSnapshoot(directoryPath, fileName);
        }

        public override bool IsOriginalAspectRatio
        {
            get { return CurrentState.IsOriginalAspectRatio; }

            set { CurrentState.IsOriginalAspectRatio = value; }
        }

        #endregion

        #region Other

        /// <summary>
        /// The native player invokes this through MediaEndedCallback. Dispatching through the state
        /// lets ClosedState ignore the report, while other states by default move to
        /// MediaEndedState. It does not take ActionsLockObject.
        /// </summary>
        private void OnMediaEndedCallback()
        {
            // вызов MediaEnded через текущее состояние (см MediaEndedState)
            CurrentState.ProcessMediaEnded();
        }

        /// <summary>
        /// Each call starts a new thread, so PositionChanged handlers run off the timer or command
        /// thread that read the position.
        /// </summary>
        private void RaisePositionChangedAsync()
        {
            new Thread(RaisePositionChanged).Start();
        }

        #endregion

        #region Dispose

        /// <summary>
        /// Closing goes through the current state, so the native player is released only from
        /// states whose Close moves to ClosedState.
        /// </summary>
        public override void Dispose()
        {
            Close();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs only if Dispose was never called, since Dispose suppresses finalization; it then
        /// closes through the same state path.
        /// </summary>
        ~FileMediaSource()
        {
            Dispose();
        }

        #endregion

        [DllImport("kernel32.dll", EntryPoint = "CopyMemory")]
        public static extern void CopyMemory(IntPtr dest, IntPtr src, uint count);
    }
}
