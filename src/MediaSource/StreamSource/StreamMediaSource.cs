/*
 * Presents a live device stream or an RTSP address as a media source by launching a separate
 * native decoder process, exchanging messages with it over anonymous pipes and, for device
 * streams, forwarding each received frame buffer to it. All behaviour runs through a private state
 * machine of closed, opening, playing, paused and two error states; each public command and each
 * decoder message is handed to CurrentState, and assigning CurrentState switches off the old
 * state, accepts the new one and raises StateChanged. A typical session: Open or Play in the
 * closed state enters opening, whose Accept starts the process; the decoder's Load reply
 * subscribes to device frames and its Init reply moves to playing or paused according to the last
 * requested operation. Playing polls stream information every 500 ms and raises MediaOpened on the
 * first reply, and Close returns to closed, which unsubscribes, sends Stop and closes the pipe.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using NativePlayerWrap;
using ProcessCommunication;
using Entities.DeviceOriented;
using StreamInfo = NativePlayerWrap.StreamInfo;
using Timer = System.Timers.Timer;

namespace MediaSourcePlayer.MediaSource.StreamSource
{
    public class StreamMediaSource : MediaSourceBase
    {
        /// <summary>
        /// Resolved against the application base directory in StartProcess, not against the working
        /// directory.
        /// </summary>
        private const string NATIVE_PLAYER_PROCESS_PATH = "GarvolixVssDec.exe";
        private IStream _deviceStream;
        protected IStream DeviceStream
        {
            get { return _deviceStream; }
            set { _deviceStream = value; }
        }
        /// <summary>
        /// Passed unchanged as the fourth decoder argument; the RTSP constructor sets it to 0.
        /// </summary>
        private readonly uint _openMode;
        /// <summary>
        /// First decoder argument; taken from the device stream, or fixed by the RTSP constructor.
        /// </summary>
        private readonly int _deviceVendorType;
        private StateBase _currentState;
        private static int _lok = 0;
        /// <summary>
        /// Stored by Open and passed as the last decoder argument when the opening state starts the
        /// process.
        /// </summary>
        private IntPtr _windowHandle;
        /// <summary>
        /// Serializes the public commands and the decoder-exit handler; separate from _lockObj,
        /// which guards the current state itself.
        /// </summary>
        private readonly object _lockObject = new object();
        /// <summary>
        /// True while _deviceStream_NewFrameData is subscribed to DeviceStream.NewFrameData; keeps
        /// the handler from being added or removed twice.
        /// </summary>
        private bool _inputDataStarted;
        /// <summary>
        /// Guards _currentState and PreviousState, and is also held while device status changes are
        /// dispatched.
        /// </summary>
        private readonly object _lockObj = new object();
        /// <summary>
        /// One instance per state, created in the constructor and reused for every transition, so
        /// per-state fields such as the timers and the pending operation persist between visits.
        /// </summary>
        private readonly ClosedState _closedState;
        private readonly OpeningState _openingState;
        private readonly PlayingState _playingState;
        private readonly PausedState _pausedState;
        private readonly DeviceStreamErrorState _streamErrorState;
        private readonly ProcErrorState _procErrorState;
        /// <summary>
        /// Replaced by each RunPlayerProcess call and null until the first opening; SendMessage
        /// drops messages while it is null.
        /// </summary>
        private AnonymousPipeIpcServer _ipcServer;
        private Process _nativePlayerProcess;
        private bool _isOriginalAspectRatio;
        /// <summary>
        /// Fifth decoder argument; device sources keep "-", so the argument list always has six
        /// positions.
        /// </summary>
        private readonly String _rtspPath= "-";

        /// <summary>
        /// Requires a non-null device stream; the status handler is attached before the initial
        /// status is pushed, so the current state sees both the status the stream already has and
        /// later changes.
        /// </summary>
        public StreamMediaSource(IStream deviceStream, uint openMode)
        {
          DeviceStream = deviceStream;
            if (DeviceStream == null)
            {
                throw new ArgumentNullException(@"deviceStream");
            }
            _deviceVendorType = DeviceStream.DeviceVendorType;
            _openMode = openMode;

            _closedState = new ClosedState(this);
            _openingState = new OpeningState(this);
            _playingState = new PlayingState(this);
            _pausedState = new PausedState(this);
            _streamErrorState = new DeviceStreamErrorState(this);
            _procErrorState = new ProcErrorState(this);
            CurrentState = _closedState;
            // Frame size and frame rate are read off the calling thread; if either read throws,
            // StreamInfo falls back to a 1x1 frame and 0 fps until the decoder reports real
            // values.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    StreamInfo.FrameSize = new FrameSize((uint)DeviceStream.ImageSize.Width, (uint)DeviceStream.ImageSize.Height);
                    StreamInfo.Fps = DeviceStream.FrameRate;
                }
                catch (Exception)
                {
                    StreamInfo.FrameSize = new FrameSize(1, 1);
                    StreamInfo.Fps = 0;
                }
            });
            DeviceStream.StreamStatusChanged += _deviceStream_StreamStatusChanged;
            // Old and new status are both the current status, since no transition has been
            // observed yet.
            OnStreamStatusChanged(new StreamStatusChangedEventArgs(DeviceStream.Status, DeviceStream.Status, null));
        }
        
		 //устройство с поддержкой стриминга через rtsp
        public StreamMediaSource(string rtspPath)
        {
           
            if(string.IsNullOrWhiteSpace(rtspPath))
                throw new ArgumentException("rtspPath");

            // DeviceStream stays null for this source, so frame subscription never starts and
            // Close skips detaching the status handler; the path reaches the decoder as its fifth
            // argument.
            _rtspPath = rtspPath;
            _openMode = 0;
            _deviceVendorType = 4;

            _closedState = new ClosedState(this);
            _openingState = new OpeningState(this);
            _playingState = new PlayingState(this);
            _pausedState = new PausedState(this);
            _streamErrorState = new DeviceStreamErrorState(this);
            _procErrorState = new ProcErrorState(this);
            CurrentState = _closedState;

        }
        /// <summary>
        /// Read by ClosedState.Accept to tell the constructor's first entry, where it is null, from
        /// a real close.
        /// </summary>
        private StateBase PreviousState { get; set; }

        /// <summary>
        /// Reads and writes both take _lockObj. Decoder messages and device events arrive on other
        /// threads and block in this getter while a transition is in progress, so they reach the
        /// new state only after its Accept and StateChanged have finished.
        /// </summary>
        private StateBase CurrentState
        {
            get
            {
                lock (_lockObj)
                {
                    return _currentState;
                }
            }
            set
            {
                lock (_lockObj)
                {
                // PreviousState is captured before the swap because ClosedState.Accept inspects
                // it; on the constructor's first assignment it is null and nothing is switched
                // off.
                PreviousState = CurrentState;
                _currentState = value;
                    if (PreviousState != null)
                    {
                        // SwitchOff of the old state runs before Accept of the new one, so the
                        // paused alive timer or the playing info timer stops before the next state
                        // sends its own first message.
                        PreviousState.SwitchOff();
                    }
                _currentState.Accept();
                // StateChanged handlers run while _lockObj is held.
                RaiseStateChanged();
                }
            }
        }
        
        private void GoToClosedState()
        {
            CurrentState = _closedState;
        }

        private void GoToPauseState()
        {
            CurrentState = _pausedState;
        }

        private void GoToPlayingState()
        {
            CurrentState = _playingState;

        }

        private void GoToOpeningState()
        {
            CurrentState = _openingState;
        }

        private void GoToStreamErrorState()
        {
            CurrentState = _streamErrorState;
        }

        private void GoToProcErrorState()
        {
            CurrentState = _procErrorState;
        }

        /// <summary>
        /// Subscribed only between StartGettingDataFromStream and StopGettingDataFromStream;
        /// opening and playing forward the buffer to the decoder, and every other state drops it.
        /// </summary>
        void _deviceStream_NewFrameData(object sender, FrameDataEventArgs e)
        {
            CurrentState.ProcessRecievedDataFromDeviceStream(e);
        }

        /// <summary>
        /// Holding _lockObj makes a status change wait until any transition in progress has
        /// finished.
        /// </summary>
        void _deviceStream_StreamStatusChanged(object sender, StreamStatusChangedEventArgs e)
        {
            lock (_lockObj)
            {
                OnStreamStatusChanged(e);
            }
        }

        /// <summary>
        /// No state in this class overrides ProcessStreamStateChangedEvent, so the call ends in the
        /// empty base handler.
        /// </summary>
        private void OnStreamStatusChanged(StreamStatusChangedEventArgs e)
        {
            if (CurrentState != null)
            {
                CurrentState.ProcessStreamStateChangedEvent(e.StreamStatus);
            }
        }


        /// <summary>
        /// Always zero; unlike the other properties, it does not consult the current state.
        /// </summary>
        public override TimeSpan NaturalDuration
        {
            get { return new TimeSpan(); }
        }

        /// <summary>
        /// Position and the stream properties below read through CurrentState, but no state
        /// overrides them; the values come from fields on this object, mostly the StreamInfo that
        /// each decoder stream-info message replaces.
        /// </summary>
        public override TimeSpan Position
        {
            get { return CurrentState.Position; }
        }

        public override int Fps
        {
            get { return CurrentState.Fps; }
        }

        /// <summary>
        /// Every state ignores positions, so seeking has no effect.
        /// </summary>
        public override void SetPosition(uint position)
        {
            CurrentState.SetPosition(position);
        }
        public override FrameSize OriginalFrameSize
        {
            get { return CurrentState.OriginalFrameSize; }
        }

        public override uint Bitrate
        {
            get { return CurrentState.Bitrate; }
        }

        public override BitrateType BitrateType
        {
            get { return CurrentState.BitrateType; }
        }

        public override CodecType CodecType
        {
            get { return CurrentState.CodecType; }
        }

        public override ContainerType ContainerType
        {
            get { return CurrentState.ContainerType; }
        }

        public override bool HasVideo
        {
            get { return CurrentState.HasVideo; }
        }

        public override bool HasAudio
        {
            get { return CurrentState.HasAudio; }
        }

        /// <summary>
        /// The state stores the ratio on this object without messaging the decoder; speed changes
        /// reach the decoder only through IncreasePlaybackSpeed and DecreasePlaybackSpeed.
        /// </summary>
        public override double SpeedRatio
        {
            get { return CurrentState.SpeedRatio; }
            set { CurrentState.SpeedRatio = value; }
        }

        public override MediaSourceStatus Status
        {
            get
            {
                return CurrentState.Status;
            }
        }

        public override double Volume
        {
            get
            {
                return CurrentState.Volume;
            }
            set
            {
                CurrentState.Volume = value;
            }
        }

        public override bool IsSoundEnabled
        {
            get
            {
                return CurrentState.IsSoundEnabled;
            }
            set
            {
                CurrentState.IsSoundEnabled = value;
            }
        }
        
        /// <summary>
        /// Called from OpeningState.Accept inside the state setter. Each call creates a new pipe
        /// server and a new process and overwrites _ipcServer and _nativePlayerProcess.
        /// </summary>
        private void RunPlayerProcess()
        {
            _ipcServer = new AnonymousPipeIpcServer("", "");
            _ipcServer.NewMessageEvent += IpcServerOnNewMessageEvent;

            // Example: vendor type 2, pipe handles printed as 1234 and 1240, open mode 1 and
            // window handle 656 give "2 1234 1240 1 - 656"; the path is not quoted, so it must
            // contain no spaces to stay one argument.
            string args = String.Format("{0} {1} {2} {3} {4} {5}", _deviceVendorType, _ipcServer.OutHandle,
                                                                _ipcServer.InHandle, _openMode, _rtspPath, _windowHandle);
            StartProcess(args);

            	// Runs after StartProcess, so the child has already inherited the client ends of
            	// the pipes before this process releases its own copies.
            	_ipcServer.DisposeLocalCopyOfClientHandles();
        }

        /// <summary>
        /// UseShellExecute false starts the executable directly, which lets the child inherit the
        /// pipe handles; the window style and CreateNoWindow keep its console hidden.
        /// </summary>
        private void StartProcess(string args)
        {
            var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            var pathToPlayerProcess = Path.Combine(baseDirectory, NATIVE_PLAYER_PROCESS_PATH);
            var startInfo = new ProcessStartInfo(pathToPlayerProcess, args)
                           {
                               UseShellExecute = false,
                               WindowStyle = ProcessWindowStyle.Hidden,
                               CreateNoWindow = true
                           };

            // Exited is attached before EnableRaisingEvents is set, so the handler is in place
            // when notifications begin.
            _nativePlayerProcess = Process.Start(startInfo);
            if(_nativePlayerProcess!=null)
            {
              _nativePlayerProcess.Exited += NativePlayerProcessOnExited;
              _nativePlayerProcess.EnableRaisingEvents = true;
            }
        }

        /// <summary>
        /// Translates the decoder's command code into a call on the current state; Error and
        /// ProcError both become ProcessPlayerErrorEvent, and codes not listed are ignored.
        /// </summary>
        private void IpcServerOnNewMessageEvent(object sender, MessageEventArgs e)
        {
            switch ((Commands)e.Message.Header.Cmd)
            {
                case Commands.ProcError:
                    CurrentState.ProcessPlayerErrorEvent();
                    break;

                case Commands.Init:
                    {
                        CurrentState.ProcessPlayerInitMessage(e.Message.Payload);
                        break;
                    }
                case Commands.Load:
                    {
                        CurrentState.ProcessPlayerLoadedEvent(e.Message.Payload);
                        break;
                    }
                case Commands.Error:
                    {
                        CurrentState.ProcessPlayerErrorEvent();
                        break;
                    }
                case Commands.StreamInfo:
                    {
                        CurrentState.ProcessStreamInfoEvent(e.Message.Payload);
                        break;
                    }
            }
        }

        /// <summary>
        /// Closes only the pipe; the decoder process is not stopped here.
        /// </summary>
        private void StopCommunication()
        {
            _ipcServer.Close();
        }

        /// <summary>
        /// _windowHandle is stored before delegating because the closed state's Open enters
        /// opening, whose Accept passes the handle to the new decoder within this same call. In
        /// every other state Open only records the handle.
        /// </summary>
        public override void Open(IntPtr windowHandle)
        {
            lock (_lockObject)
            {
            _windowHandle = windowHandle;
                CurrentState.Open(windowHandle);
            }
        }

        /// <summary>
        /// From closed this opens and requests playback in one call; the lock is reentrant, so
        /// ClosedState.Play calling back into Play does not deadlock. If Open was never called, the
        /// decoder receives a zero window handle.
        /// </summary>
        public override void Play()
        {
            lock (_lockObject)
            {
            CurrentState.Play();
            }
        }

        /// <summary>
        /// Only playing and paused send a Refresh message; the other states ignore it.
        /// </summary>
        public override void Refresh()
        {
            lock (_lockObject)
            {
            CurrentState.Refresh();
            }
        }

        /// <summary>
        /// No state overrides Resume, so it has no effect.
        /// </summary>
        public override void Resume()
        {
            lock (_lockObject)
            {
            CurrentState.Resume();
            }
        }

        /// <summary>
        /// Playing moves to paused, and opening records Pause as the pending operation; the other
        /// states ignore it.
        /// </summary>
        public override void Pause()
        {
            lock (_lockObject)
            {
            CurrentState.Pause();
            }
        }

        /// <summary>
        /// Only opening reacts, turning a pending Play into Pause; playing and paused ignore Stop.
        /// </summary>
        public override void Stop()
        {
            lock (_lockObject)
            {
            CurrentState.Stop();
            }
        }

        /// <summary>
        /// The status handler is detached even when the state is already closed or in error, so
        /// device status changes stop reaching this object after the first Close.
        /// </summary>
        public override void Close()
        {
            lock (_lockObject)
            {
            if (DeviceStream != null)
                DeviceStream.StreamStatusChanged -= _deviceStream_StreamStatusChanged;
                if (CurrentState == null)
                {
                    return;
                }
            CurrentState.Close();
        }
        }

        /// <summary>
        /// Called when the decoder reports Load; the flag keeps repeated Load messages from adding
        /// the handler twice.
        /// </summary>
        private void StartGettingDataFromStream()
        {
            if (!_inputDataStarted && DeviceStream != null)
            {
                    DeviceStream.NewFrameData += _deviceStream_NewFrameData;
                    _inputDataStarted = true;
            }
        }

        /// <summary>
        /// Called by the closed and process-error states on entry; does nothing when not
        /// subscribed.
        /// </summary>
        private void StopGettingDataFromStream()
        {
            if (_inputDataStarted && DeviceStream != null)
            {
                DeviceStream.NewFrameData -= _deviceStream_NewFrameData;
                _inputDataStarted = false;
            }
        }

        public override void ShowNextFrame()
        {
        }

        public override void ShowPrevFrame()
        {
        }
        
        /// <summary>
        /// Returns true only from the playing state, which sends the command without waiting for a
        /// reply; every other state returns false.
        /// </summary>
        public override bool IncreasePlaybackSpeed()
        {
            lock (_lockObject)
            {
                return CurrentState.IncreasePlaybackSpeed();
            }
        }


        public override bool DecreasePlaybackSpeed()
        {
            lock (_lockObject)
            {
                return CurrentState.DecreasePlaybackSpeed();
            }
        }

        /// <summary>
        /// Not taken under _lockObject; every state builds the request and passes it to
        /// SendMessage, which drops it while no pipe server exists.
        /// </summary>
        public override void SaveSnapshoot(string directoryPath, string fileName)
        {
            CurrentState.SaveSnapshoot(directoryPath,fileName);
        }
        public override bool IsOriginalAspectRatio
        {
            get { return CurrentState.IsOriginalAspectRatio; }
            set { CurrentState.IsOriginalAspectRatio = value; }
        }
        /// <summary>
        /// Pending action that OpeningState applies when the decoder's Init message arrives.
        /// </summary>
        private enum Operation
        {
            Play,
            Pause,
            Close
        }

        /// <summary>
        /// Close moves to closed through the normal state path; SuppressFinalize then keeps the
        /// finalizer from repeating it.
        /// </summary>
        public override void Dispose()
        {
            Close();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The exited process object is disposed before the lock is taken, whether or not it is
        /// still the current decoder.
        /// </summary>
        private void NativePlayerProcessOnExited(object sender, EventArgs eventArgs)
        {
            ((Process)sender).Dispose();
            // Close takes _lockObject again on the same thread, which the reentrant lock allows.
            lock (_lockObject)
            {
                // a decoder that a later Open has replaced closes nothing
                if (sender == _nativePlayerProcess)
                    Close();
            }
        }
        
        /// <summary>
        /// Pins the array so the garbage collector cannot move it while PtrToStructure copies its
        /// bytes into a new T; the payload must be at least the marshaled size of T.
        /// </summary>
        private static T ByteArrayToStructure<T>(byte[] bytes)
        {
            var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            var stuff = (T)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(T));
            handle.Free();
            return stuff;
        }

        /// <summary>
        /// Runs Dispose, and so Close, when the object is collected without having been disposed.
        /// </summary>
        ~StreamMediaSource()
        {
            Dispose();
        }


        #region states

        /// <summary>
        /// Base for all six states. Each holds the owning source as Context and reads and writes
        /// its private fields; the defaults here serve stream information, volume, sound and
        /// aspect-ratio settings, and send any decoder error to the process-error state.
        /// </summary>
        private abstract class StateBase : IMediaSource, IDisposable
        {

            protected readonly StreamMediaSource Context;

            protected StateBase(StreamMediaSource context)
            {
                Context = context;
            }


            public virtual TimeSpan NaturalDuration
            {
                get
                {
                    return Context.StreamInfo.NaturalDuration;
                }
            }

            public virtual TimeSpan Position
            {
                get
                {
                return Context._position;
                }
            }

            public int Fps
            {
                get 
                { 
                    return Context.StreamInfo.Fps; 
                }
            }

            public virtual void SetPosition(uint position)
            {
            }

            public abstract void ProcessRecievedDataFromDeviceStream(FrameDataEventArgs e);

            /// <summary>
            /// Example: if StreamInfo holds 25 fps and the decoder reports -1, the new structure
            /// keeps 25 before it replaces StreamInfo and StreamInfoCahnged is raised.
            /// </summary>
            public virtual void ProcessStreamInfoEvent(byte[] payload)
            {
                var info = ByteArrayToStructure<NativePlayerWrap.StreamInfo>(payload);

                if (info.Fps < 0)
                {
                    info.Fps = Context.StreamInfo.Fps;
                }

            Context.StreamInfo = info;
                Context.RaiseStreamInfoCahnged();
            }

            public virtual void ProcessStreamStateChangedEvent(StreamStatuses streamStatus)
            {
            }

            public virtual FrameSize OriginalFrameSize
            {
                get { return Context.StreamInfo.FrameSize; }
            }

            public virtual uint Bitrate
            {
                get { return Context.StreamInfo.Bitrate; }
            }

            public virtual BitrateType BitrateType
            {
                get { return Context.StreamInfo.BitrateType; }
            }

            public virtual CodecType CodecType
            {
                get { return Context.StreamInfo.CodecType; }
            }

            public virtual ContainerType ContainerType
            {
                get { return Context.StreamInfo.ContainerType; }
            }

            public virtual bool HasVideo
            {
                get { return Context.StreamInfo.HasVideo; }
            }
            public virtual bool HasAudio
            {
                get { return Context.StreamInfo.HasAudio; }
            }

            public abstract MediaSourceStatus Status
            {
                get;
            }

            public virtual double SpeedRatio 
            {
                get { return Context._speedRatio; }
                set { Context._speedRatio = value; }
            }

            /// <summary>
            /// Clamps into the range 0 to 1, then sends the level scaled to one byte. Example: 0.5
            /// gives 127.5, which Convert.ToByte rounds to even, 128; 1.7 is stored as 1.0 and sent
            /// as 255; -0.2 is stored and sent as 0. NaN passes none of the checks, so the previous
            /// volume is kept and sent again.
            /// </summary>
            public virtual double Volume
            {
                get { return Context._volume; }
                set
                {
                    if (value < 0.0)
                        Context._volume = 0.0;
                    if (value > 1.0)
                        Context._volume = 1.0;
                    if (value >= 0.0 && value <= 1.0)
                        Context._volume = value;

                    byte[] values = new byte[] { Convert.ToByte(255.0 * Context._volume)};

                    SendMessage((ushort)Commands.Volume, values);
                }
            }

            /// <summary>
            /// The flag is always stored; a message goes out only while a pipe server exists.
            /// </summary>
            public virtual bool IsSoundEnabled
            {
                get { return Context._isSoundEnabled; }
                set
                {
                    Context._isSoundEnabled = value;
                    if (Context._ipcServer != null)
                    {
                        SendMessage(value ? (ushort)Commands.EnableSound : (ushort)Commands.DisableSound);
                    }
                }
            }

            public virtual void SwitchOff()
            {
            }
            public abstract void Accept();
            public abstract void ProcessPlayerInitMessage(byte[] messagePayload);
            public abstract void ProcessPlayerLoadedEvent(byte[] payload);
            public abstract void Open(IntPtr windowHandle);
            public abstract void Play();
            public abstract void ShowNextFrame();
            public abstract void ShowPrevFrame();
            public abstract bool IncreasePlaybackSpeed();
            public abstract bool DecreasePlaybackSpeed();
            public virtual void ProcessMediaEnded()
            {
            }
            public abstract void Pause();
            public abstract void Stop();
            public abstract void Close();

            /// <summary>
            /// Closed and process-error states override this with an empty handler; every other
            /// state moves to the process-error state on a decoder error.
            /// </summary>
            public virtual void ProcessPlayerErrorEvent()
            {
                 Context.GoToProcErrorState();
            }

            public virtual IntPtr SurfacePtr
            {
                get { return IntPtr.Zero; }
            }
            public virtual void Resume()
            {
            }

            public virtual void Refresh()
            {
            }

            /// <summary>
            /// Payload layout: two 4-byte lengths from BitConverter in this machine's byte order,
            /// then the directory bytes and the file-name bytes, both in the system default
            /// encoding and without terminators. Example: a 4-byte directory and a 5-byte name give
            /// 17 bytes, with lengths at offsets 0 and 4, the directory at 8 to 11 and the name at
            /// 12 to 16.
            /// </summary>
            public void SaveSnapshoot(string directoryPath, string fileName)
            {
                var inputArray1 = System.Text.Encoding.Default.GetBytes(directoryPath);
                var size1 = inputArray1.Length;
                var inputArray2 = System.Text.Encoding.Default.GetBytes(fileName);
                var size2 = inputArray2.Length;

                byte[] values = new byte[8+size1+size2];
                byte[] size1Bytes = BitConverter.GetBytes(size1);
                byte[] size2Bytes = BitConverter.GetBytes(size2);
                Array.Copy(size1Bytes, values, size1Bytes.Length);
                Array.Copy(size2Bytes, 0, values, 4, 4);
                Array.Copy(inputArray1, 0, values, 8, size1);
                Array.Copy(inputArray2, 0, values, 8 + size1, size2);
                SendMessage((ushort)Commands.SaveSnapshoot, values);
            }

            #region events

            public event EventHandler StateChanged;
            public event EventHandler PositionChanged;
            public event EventHandler StreamInfoCahnged;
            public event EventHandler MediaEnded;
            public event EventHandler MediaOpened;

            /// <summary>
            /// Like IsSoundEnabled, always stored but sent only while a pipe server exists;
            /// PlayingState.Accept re-sends the stored value.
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
                    if (Context._ipcServer != null)
                    {
                        SendMessage((ushort)Commands.OriginalAspectRatio, new byte[] { Context._isOriginalAspectRatio ? (byte)1 : (byte)0 });
                    }
                }
            }
            #endregion
            #region protected methods
            /// <summary>
            /// Every state message passes through here; with no pipe server the message is silently
            /// dropped.
            /// </summary>
            protected void SendMessage(ushort messageType, byte[] messagePayload = null)
            {
                if (Context._ipcServer != null)
                { 
                    Context._ipcServer.SendMessage(messageType, messagePayload);
                }
            }

            /// <summary>
            /// Copies BufferSize bytes out of the native buffer at e.Buffer into a new managed
            /// array, which becomes the Frame message payload.
            /// </summary>
            protected void SendStreamData(FrameDataEventArgs e)
            {
                byte[] buffer = new byte[e.BufferSize];
                Marshal.Copy(e.Buffer, buffer, 0, (int)e.BufferSize);
                SendMessage((ushort)Commands.Frame, buffer);
            }
        

            #endregion

            #region IDisposable member

            public virtual void Dispose()
            {
            }
            #endregion
        }

        /// <summary>
        /// Idle state: no decoder is expected, only Open and Play lead anywhere, and the speed
        /// calls return false.
        /// </summary>
        private class ClosedState : StateBase
        {
            public ClosedState(StreamMediaSource context) : base(context)
            {
            }

            /// <summary>
            /// An error message from a decoder that is being shut down leaves the source closed
            /// instead of moving it to the process-error state.
            /// </summary>
            public override void ProcessPlayerErrorEvent()
            {
                
            }


            public override void ProcessRecievedDataFromDeviceStream(FrameDataEventArgs e)
            {
            }

            public override MediaSourceStatus Status
            {
                get { return MediaSourceStatus.Closed; }
            }

            /// <summary>
            /// Frame delivery is detached first. On the constructor's first entry PreviousState is
            /// null and nothing is sent; later entries send Stop to the decoder and close the pipe.
            /// </summary>
            public override void Accept()
            {
                Context.StopGettingDataFromStream();
                if (Context.PreviousState != null && Context._ipcServer != null)
                {
                    SendMessage((ushort)Commands.Stop);
                    Context.StopCommunication();
                }
            }

            public override void ProcessPlayerInitMessage(byte[] messagePayload)
            {
            }

            public override void ProcessPlayerLoadedEvent(byte[] payload)
            {
            }

            public override void Open(IntPtr windowHandle)
            {
                Context.GoToOpeningState();
            }

            public override void Play()
            {
                Context.GoToOpeningState();
                // Re-enters the outer Play, which now reaches OpeningState.Play and records that
                // playback should start once the decoder reports Init.
                Context.Play();
            }

            public override void ShowNextFrame()
            {
            }

            public override void ShowPrevFrame()
            {
            }

            public override bool IncreasePlaybackSpeed()
            {
                return false;
            }

            public override bool DecreasePlaybackSpeed()
            {
                return false;
            }

            public override void Pause()
            {
            }

            public override void Stop()
            {
            }

            public override void Close()
            {
            }
        }

        /// <summary>
        /// Entered when the decoder reports an error. Accept stops frames and closes the pipe;
        /// Open, Play and Close are empty here, so none of the public commands leaves this state.
        /// </summary>
        private class ProcErrorState : StateBase
        {
            public ProcErrorState(StreamMediaSource context) : base(context)
            {
            }

            public override void ProcessRecievedDataFromDeviceStream(FrameDataEventArgs e)
            {
            }

            public override MediaSourceStatus Status
            {
                get { return MediaSourceStatus.Error; }
            }

            public override void Accept()
            {
                Context.StopGettingDataFromStream();
                Context.StopCommunication();
            }

            public override void ProcessPlayerErrorEvent()
            {
            }

            public override void ProcessPlayerInitMessage(byte[] messagePayload)
            {
            }

            public override void ProcessPlayerLoadedEvent(byte[] payload)
            {
            }

            public override void Open(IntPtr windowHandle)
            {
            }

            public override void Play()
            {
            }

            public override void ShowNextFrame()
            {
            }

            public override void ShowPrevFrame()
            {
            }

            public override bool IncreasePlaybackSpeed()
            {
                return false;
            }

            public override bool DecreasePlaybackSpeed()
            {
                return false;
            }

            public override void Pause()
            {
            }

            public override void Stop()
            {
            }

            public override void Close()
            {
            }
        }

        /// <summary>
        /// Reports error status and, on entry, schedules a new opening attempt; its commands are
        /// ignored and, as in other non-closed states, a decoder error moves to the process-error
        /// state.
        /// </summary>
        private class DeviceStreamErrorState : StateBase
        {
            public DeviceStreamErrorState(StreamMediaSource context) : base(context)
            {
            }

            public override void ProcessRecievedDataFromDeviceStream(FrameDataEventArgs e)
            {
            }

            public override MediaSourceStatus Status
            {
                get { return MediaSourceStatus.Error; }
            }

            public override void Accept()
            {
                // The 2000 ms wait runs on its own thread so the state setter, which calls Accept
                // while holding _lockObj, returns at once; the later GoToOpeningState takes the
                // lock again and starts a new decoder process.
                new Thread(() =>
                {
                    Thread.Sleep(2000);
                    Context.GoToOpeningState();

                }).Start();
            }

            public override void ProcessPlayerInitMessage(byte[] messagePayload)
            {
            }

            public override void ProcessPlayerLoadedEvent(byte[] payload)
            {
            }

            public override void Open(IntPtr windowHandle)
            {
            }

            public override void Play()
            {
            }

            public override void ShowNextFrame()
            {
            }

            public override void ShowPrevFrame()
            {
            }

            public override bool IncreasePlaybackSpeed()
            {
                return false;
            }

            public override bool DecreasePlaybackSpeed()
            {
                return false;
            }

            public override void Pause()
            {
            }

            public override void Stop()
            {
            }

            public override void Close()
            {
            }
        }
        
        /// <summary>
        /// Active from process start until the decoder's Init message. It forwards frames as soon
        /// as Load has subscribed them and remembers in _nextOperation whether Init should lead to
        /// playing or paused.
        /// </summary>
        private class OpeningState : StateBase
        {
            /// <summary>
            /// Written under lock(this) by Play, Pause, Stop and Close and read by
            /// ProcessPlayerInitMessage on the message thread. Starts as Pause, so Open without
            /// Play ends in the paused state.
            /// </summary>
            private volatile Operation _nextOperation;
            public OpeningState(StreamMediaSource context) : base(context)
            {
                _nextOperation = Operation.Pause;
            }

            public override void ProcessRecievedDataFromDeviceStream(FrameDataEventArgs e)
            {
                SendStreamData(e);
            }

            public override MediaSourceStatus Status
            {
                get { return MediaSourceStatus.Opening; }
            }

            /// <summary>
            /// Runs inside the state setter, so the decoder starts while _lockObj is held; its
            /// first messages wait in the CurrentState getter until this transition completes.
            /// </summary>
            public override void Accept()
            {
                    Context.RunPlayerProcess();
            }

            /// <summary>
            /// Example: Open followed by Play before Init arrives sets Play, so Init moves to
            /// playing; Open alone leaves Pause, so Init moves to paused.
            /// </summary>
            public override void ProcessPlayerInitMessage(byte[] messagePayload)
            {
                lock (this)
                {
                    switch (_nextOperation)
                    {
                        case Operation.Play:
                            Context.GoToPlayingState();
                            break;
                        case Operation.Pause:
                            Context.GoToPauseState();
                            break;
                        // Close leaves the current state as it is.
                        case Operation.Close:
                            break;
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                }
            }

            /// <summary>
            /// Frames flow to the decoder from Load onward, even before Init chooses playing or
            /// paused.
            /// </summary>
            public override void ProcessPlayerLoadedEvent(byte[] payload)
            {
                Context.StartGettingDataFromStream();
            }

            public override void Open(IntPtr windowHandle)
            {
            }

            public override void Play()
            {
                lock (this)
                {
                    _nextOperation = Operation.Play;
                }
            }
            public override void ShowNextFrame()
            {
            }

            public override void ShowPrevFrame()
            {
            }

            public override bool IncreasePlaybackSpeed()
            {
                return false;
            }

            public override bool DecreasePlaybackSpeed()
            {
                return false;
            }

            public override void Pause()
            {
                lock (this)
                {
                    _nextOperation = Operation.Pause;
                }
            }

            /// <summary>
            /// Stop here only cancels a pending Play; Init will then lead to paused.
            /// </summary>
            public override void Stop()
            {
                lock (this)
                {
                    _nextOperation = Operation.Pause;
                }
            }

            /// <summary>
            /// Switches to closed immediately, which sends Stop to the starting decoder and closes
            /// the pipe.
            /// </summary>
            public override void Close()
            {
                lock (this)
                {
                    _nextOperation = Operation.Close;
                    Context.GoToClosedState();
                }
            }
        }
        
        /// <summary>
        /// Decoder paused: device frames are dropped while the subscription stays in place, and an
        /// Alive message is sent every 500 ms while this state is current.
        /// </summary>
        private class PausedState : StateBase
        {
            /// <summary>
            /// Elapsed runs on a thread-pool thread; the timer is started in Accept and stopped in
            /// SwitchOff when the next state is entered.
            /// </summary>
            readonly Timer _aliveTimer = new Timer(500);

            public PausedState(StreamMediaSource context) : base(context)
            {
                _aliveTimer.Elapsed+=_aliveTimer_Elapsed;
            }

            void _aliveTimer_Elapsed(object sender, ElapsedEventArgs e)
            {
                SendMessage((ushort)Commands.Alive);
            }

            public override void ProcessRecievedDataFromDeviceStream(FrameDataEventArgs e)
            {
            }

            public override MediaSourceStatus Status
            {
                get { return MediaSourceStatus.Paused; }
            }

            /// <summary>
            /// Pause goes out before the timer starts, so the first Alive follows the Pause
            /// message.
            /// </summary>
            public override void Accept()
            {
            SendMessage((ushort)Commands.Pause);
                _aliveTimer.Start();
            }

            public override void SwitchOff()
            {
                _aliveTimer.Stop();
            }

            public override void ProcessPlayerInitMessage(byte[] messagePayload)
            {
            }

            public override void ProcessPlayerLoadedEvent(byte[] payload)
            {
            }

            public override void Open(IntPtr windowHandle)
            {
            }

            public override void Play()
            {
                Context.GoToPlayingState();
            }

            public override void Refresh()
            {
                SendMessage((ushort)Commands.Refresh);
            }

            public override void ShowNextFrame()
            {
            }

            public override void ShowPrevFrame()
            {
            }

            public override bool IncreasePlaybackSpeed()
            {
                return false;
            }

            public override bool DecreasePlaybackSpeed()
            {
                return false;
            }

            public override void Pause()
            {
            }

            public override void Stop()
            {
            }

            public override void Close()
            {
                Context.GoToClosedState();
            }
        }

        /// <summary>
        /// Decoder playing: frames are forwarded, and an Info request is sent every 500 ms; replies
        /// update StreamInfo through ProcessStreamInfoEvent.
        /// </summary>
        private class PlayingState : StateBase
        {
            /// <summary>
            /// Cleared on every entry, so MediaOpened is raised once after the first stream-info
            /// reply of each stay in this state, including after resuming from paused.
            /// </summary>
            bool _isOpenedFlag;
            readonly Timer _getStreamInfoTimer = new Timer(500);


            public PlayingState(StreamMediaSource context) : base(context)
            {
                _getStreamInfoTimer.Elapsed += _getStreamInfoTimer_Elapsed;
            }
            void _getStreamInfoTimer_Elapsed(object sender, ElapsedEventArgs e)
            {
                SendMessage((ushort)Commands.Info);
            }

            public override void ProcessRecievedDataFromDeviceStream(FrameDataEventArgs e)
            {
                
                SendStreamData(e);
            }
            public override void ProcessPlayerInitMessage(byte[] messagePayload)
            {
            }

            public override void ProcessPlayerLoadedEvent(byte[] payload)
            {
            }
            public override MediaSourceStatus Status
            {
                get { return MediaSourceStatus.Playing; }
            }

            /// <summary>
            /// Order: Play, an immediate Info request, the stored aspect ratio, then the 500 ms
            /// polling timer.
            /// </summary>
            public override void Accept()
            {
            lock (this)
            {
                _isOpenedFlag = false;
                SendMessage((ushort)Commands.Play);
                SendMessage((ushort)Commands.Info);
                // Assigning the property to itself re-sends the stored flag to the decoder, since
                // a value set before the pipe existed was only stored.
                IsOriginalAspectRatio = IsOriginalAspectRatio;
                _getStreamInfoTimer.Start();
            }
            }

            public override void SwitchOff()
            {
                _getStreamInfoTimer.Stop();
            }

            public override void Open(IntPtr windowHandle)
            {
            }

            /// <summary>
            /// The base handling updates StreamInfo and raises StreamInfoCahnged before
            /// MediaOpened, so MediaOpened handlers already see the new values.
            /// </summary>
            public override void ProcessStreamInfoEvent(byte[] payload)
            {
                base.ProcessStreamInfoEvent(payload);

                if (!_isOpenedFlag)
                {
                    Context.RaiseMediaOpened();
                    _isOpenedFlag = true;
                }
            }

            public override void Play()
            {
                SendMessage((ushort)Commands.Play);
            }
            

            public override void ShowNextFrame()
            {
            }

            public override void ShowPrevFrame()
            {
            }

            /// <summary>
            /// Both speed calls report success as soon as the command is sent; the resulting speed
            /// is not read back.
            /// </summary>
            public override bool IncreasePlaybackSpeed()
            {
                SendMessage((ushort)Commands.Increase);
                return true;
            }

            public override bool DecreasePlaybackSpeed()
            {
                SendMessage((ushort)Commands.Decrease);
                return true;
            }

            public override void SetPosition(uint position)
            {
            }

            public override void Refresh()
            {
                SendMessage((ushort)Commands.Refresh);
            }

            public override void Pause()
            {
                lock (this)
                {
                    Context.GoToPauseState();
                }
            }

            /// <summary>
            /// Stop is ignored while playing; only Pause and Close change state.
            /// </summary>
            public override void Stop()
            {
            }

            public override void Close()
            {
                lock (this)
                {
                    Context.GoToClosedState();
                }
            }
        }
        #endregion
    }
}
