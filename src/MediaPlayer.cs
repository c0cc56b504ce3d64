/*
 * Hosts a native window inside WPF and gives its handle to an IMediaSource, which draws the video
 * there. The control copies the source's state, position and stream details into dependency
 * properties and raises them again as routed events. Source callbacks pass their work through
 * PlayerUtils.RunUiThreadAction before they touch properties. The _mediaSource field is the one
 * shared handle: every command returns quietly while it is null, and Close detaches and clears it.
 * Open and Play calls made before Loaded are stored and replayed from the Loaded handler. Snapshot
 * series run on a background task that captures, signals and sleeps until its count or a
 * cancellation token stops it.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MediaSourcePlayer.MediaSource;
using System.Runtime.InteropServices;
using System.Threading;
using WinForms = System.Windows.Forms;

namespace MediaSourcePlayer {
    /// <summary>
    /// MediaSourcePlayer
    /// </summary>
    public partial class MediaPlayer : UserControl, IDisposable {
        /// <summary>
        /// Set by Play when the control is not yet loaded; MediaPlayer_OnLoaded calls Play for it
        /// and then clears it.
        /// </summary>
        private bool _playBeforeLoad;

        /// <summary>
        /// Holds a source given to Open before Loaded; MediaPlayer_OnLoaded opens it and sets this
        /// back to null, so it is opened only once.
        /// </summary>
        private IMediaSource _tmpMediaSource;
        /// <summary>
        /// Frame width divided by height, filled from the source when media opens; the AspectRatio
        /// setter keeps it from becoming zero or negative.
        /// </summary>
        private double _aspectRatio = 1;

        /// <summary>
        /// The snapshot loop reads these fields on each pass, and it decrements _snapCount after
        /// each saved image; the series ends when the count reaches 0.
        /// </summary>
        private string _directoryPath;
        private string _filename;
        private int _snapCount;

        /// <summary>
        /// Seconds between snapshots; the loop sleeps this value times 1000 milliseconds.
        /// </summary>
        private int _snapInterval;
        /// <summary>
        /// Replaced on every SaveSnapshot; its token is checked before and after each capture.
        /// </summary>
        private CancellationTokenSource _cts;
        private Task _snapTask;

        /// <summary>
        /// The source currently bound to the native window; Close detaches its handlers and sets it
        /// to null.
        /// </summary>
        private IMediaSource _mediaSource;
        /// <summary>
        /// Every routed event here uses Direct routing, so only handlers attached to this player
        /// receive it; parent elements never see it bubble or tunnel.
        /// </summary>
        public static readonly RoutedEvent BufferingEndedEvent =
            EventManager.RegisterRoutedEvent("BufferingEnded", RoutingStrategy.Direct, typeof(RoutedEventHandler),
                typeof(MediaPlayer));

        [DllImport("kernel32.dll")]
        public static extern void CopyMemory(IntPtr dest, IntPtr src, uint count);

        [DllImport("msvcrt.dll",
            EntryPoint = "memset",
            CallingConvention = CallingConvention.Cdecl,
            SetLastError = false)]
        public static extern IntPtr MemSet(IntPtr dest, int c, int count);

        /// <summary>
        /// With a zero region handle the whole client area of the window is marked for repaint;
        /// bErase 0 leaves the background unerased.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int InvalidateRgn(IntPtr hwnd, IntPtr hRgn, int bErase = 0);

        public static readonly RoutedEvent MediaOpenedEvent =
            EventManager.RegisterRoutedEvent("MediaOpened", RoutingStrategy.Direct, typeof(RoutedEventHandler),
                typeof(MediaPlayer));

        public static readonly RoutedEvent MediaEndedEvent =
            EventManager.RegisterRoutedEvent("MediaEnded", RoutingStrategy.Direct, typeof(RoutedEventHandler),
                typeof(MediaPlayer));

        public static readonly RoutedEvent MediaFailedEvent =
            EventManager.RegisterRoutedEvent("MediaFailed", RoutingStrategy.Direct, typeof(RoutedEventHandler),
                typeof(MediaPlayer));

        public static readonly RoutedEvent PositionChangedEvent =
            EventManager.RegisterRoutedEvent("PositionChanged", RoutingStrategy.Direct, typeof(RoutedEventHandler),
                typeof(MediaPlayer));

        public static readonly RoutedEvent OnSnapshotEvent =
            EventManager.RegisterRoutedEvent("OnSnapshot", RoutingStrategy.Direct, typeof(RoutedEventHandler),
                typeof(MediaPlayer));

        /// <summary>
        /// A plain delegate that RaiseOnSnapshoot calls after the routed OnSnapshot event, for
        /// listeners that do not use routed events.
        /// </summary>
        public EventHandler OnSnapshotEventHandler;
        public bool OriginalAspectRatio
        {
            get { return (bool)GetValue(OriginalAspectRatioProperty); }
            set { SetValue(OriginalAspectRatioProperty, value); }
        }

        public static readonly DependencyProperty OriginalAspectRatioProperty =
            DependencyProperty.Register("OriginalAspectRatio", typeof(bool), typeof(MediaPlayer),
                new PropertyMetadata(false, OriginalAspectRatioPropertyChangedCallback));

        /// <summary>
        /// Reruns the margin logic in OnRenderSizeChanged when the flag flips, passing RenderSize
        /// as the new size; nothing changes while no source is open.
        /// </summary>
        private static void OriginalAspectRatioPropertyChangedCallback(DependencyObject dependencyObject,
            DependencyPropertyChangedEventArgs e)
        {
            var mediaPlayer = dependencyObject as MediaPlayer;
            if (mediaPlayer != null)
            {
                mediaPlayer.OnRenderSizeChanged(new SizeChangedInfo(mediaPlayer, mediaPlayer.RenderSize, true, true));
            }
        }

        /// <summary>
        /// Gets or sets the volume as a value between 0.0 and 1.0.
        /// The default value is 0.0.
        /// </summary>
        public double Volume
        {
            get { return (double)GetValue(VolumeProperty); }
            set { SetValue(VolumeProperty, value); }
        }

        /// <summary>
        /// Volume Property
        /// </summary>
        public static readonly DependencyProperty VolumeProperty = DependencyProperty.Register(
            "Volume", typeof(double), typeof(MediaPlayer),
            new FrameworkPropertyMetadata(0.0, VolumePropertyChangedCallback, VolumeCoerceValueCallback));


        /// <summary>
        /// Runs before the value is stored: 1.3 becomes 1.0, -0.2 becomes 0.0 and 0.5 passes
        /// unchanged, so the changed callback and the source only see values from 0 to 1.
        /// </summary>
        private static object VolumeCoerceValueCallback(DependencyObject dependencyObject, object baseValue)
        {
            var newVolume = (double)baseValue;

            if (newVolume > 1.0) return 1.0;

            if (newVolume < 0.0) return 0.0;

            return baseValue;
        }

        /// <summary>
        /// Pushes the coerced volume to the source. With no source the value stays in the property
        /// only, and mediaSource_MediaOpened does not copy it to the source later.
        /// </summary>
        private static void VolumePropertyChangedCallback(DependencyObject dependencyObject,
            DependencyPropertyChangedEventArgs eventArgs)
        {
            if (dependencyObject as MediaPlayer == null) {
                throw new ArgumentNullException("dependencyObject", "MediaSourcePlayer instance can not be null");
            }

            var player = dependencyObject as MediaPlayer;

            if (player._mediaSource == null) return;

            double volume = (double)eventArgs.NewValue;

            player._mediaSource.Volume = volume;
        }

        #region IsSoundEnabled

        /// <summary>
        /// IsSoundEnabled Dependency Property
        /// </summary>
        public static readonly DependencyProperty IsSoundEnabledProperty =
            DependencyProperty.Register(
                "IsSoundEnabled",
                typeof(bool),
                typeof(MediaPlayer),
                new PropertyMetadata(false, IsSoundEnabledPropertyChangedCallback));

        /// <summary>
        /// Gets or sets the IsSoundEnabled property.  This dependency property 
        /// indicates whether the sound of the media source is enabled.
        /// </summary>
        public bool IsSoundEnabled {
            get { return (bool)GetValue(IsSoundEnabledProperty); }
            set { SetValue(IsSoundEnabledProperty, value); }
        }

        /// <summary>
        /// Handles changes to the IsSoundEnabled property.
        /// </summary>
        private static void IsSoundEnabledPropertyChangedCallback(DependencyObject dependencyObject,
            DependencyPropertyChangedEventArgs eventArgs)
        {
            var mediaPlayer = dependencyObject as MediaPlayer;
            if (mediaPlayer == null) {
                throw new ArgumentNullException("dependencyObject", "MediaSourcePlayer instance can not be null");
            }

            if (!(eventArgs.NewValue is bool)) {
                throw new ArgumentException("eventArgs");
            }

            // Without a source the flag waits for mediaSource_MediaOpened, which applies it only
            // when it is true.
            if (mediaPlayer._mediaSource == null) return;
            mediaPlayer._mediaSource.IsSoundEnabled = (bool)eventArgs.NewValue;
            // Turning sound on always sets the source volume to 1.0, whatever the Volume property
            // holds at that moment.
            if (mediaPlayer._mediaSource.IsSoundEnabled)
                mediaPlayer._mediaSource.Volume = 1.0;
        }

        #endregion


        #region State

        /// <summary>
        /// State Read-Only Dependency Property
        /// </summary>
        protected static readonly DependencyPropertyKey StatePropertyKey =
            DependencyProperty.RegisterReadOnly(
                "State",
                typeof(MediaPlayerState),
                typeof(MediaPlayer),
                new PropertyMetadata(MediaPlayerState.Closed, StatePropertyChangedCallback));


        /// <summary>
        /// State Dependency Property
        /// </summary>
        public static readonly DependencyProperty StateProperty = StatePropertyKey.DependencyProperty;

        /// <summary>
        /// Gets the State property.  This dependency property 
        /// indicates the current state of the player.
        /// </summary>
        public MediaPlayerState State
        {
            get { return (MediaPlayerState)GetValue(StateProperty); }
            // Each write goes through PlayerUtils.RunUiThreadAction before SetValue runs, the same
            // route the source event handlers use.
            protected set { PlayerUtils.RunUiThreadAction(delegate { SetValue(StatePropertyKey, value); }); }
        }

        /// <summary>
        /// Handles changes to the State property.
        /// </summary>
        private static void StatePropertyChangedCallback(DependencyObject dependencyObject,
            DependencyPropertyChangedEventArgs eventArgs)
        {
            // WPF calls this only when the value really changes, so StateChanged fires once for
            // each change, and MediaFailed once on entering Error and not again for a repeated
            // Error write; leaving Error raises no MediaFailed.
            var player = dependencyObject as MediaPlayer;
            if (player == null)
                return;
            player.RaiseStateChanged();
            if ((MediaPlayerState)eventArgs.NewValue == MediaPlayerState.Error) {
                player.RaiseFailedEvent(new RoutedEventArgs());
            }

        }

        #endregion




        #region SpeedRatio

        /// <summary>
        /// SpeedRatio Dependency Property
        /// </summary>
        public static readonly DependencyProperty SpeedRatioProperty =
            DependencyProperty.Register(
                "SpeedRatio",
                typeof(int),
                typeof(MediaPlayer),
                new PropertyMetadata(0, SpeedratioPropertyChangedCallback));

        /// <summary>
        /// Gets or sets the SpeedRatio property.  This dependency property 
        /// indicates how many steps the playback speed is raised or lowered.
        /// </summary>
        public int SpeedRatio {
            // Holds the net count of speed steps the source accepted: positive is faster, negative
            // is slower. Play applies it again after starting, and frame stepping resets it to 0.
            get { return (int)GetValue(SpeedRatioProperty); }
            set { SetValue(SpeedRatioProperty, value); }
        }

        /// <summary>
        /// Handles changes to the SpeedRatio property.
        /// </summary>
        private static void SpeedratioPropertyChangedCallback(DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
        }


        #endregion

        #region NaturalDuration

        /// <summary>
        /// NaturalDurationPropertyKey Attached Property
        /// </summary>
        public static readonly DependencyPropertyKey NaturalDurationPropertyKey =
            DependencyProperty.RegisterAttachedReadOnly(
                "NaturalDuration",
                typeof(Duration),
                typeof(MediaPlayer),
                new PropertyMetadata(Duration.Forever, NaturalPropertyChangedCallback));

        /// <summary>
        /// NaturalDurationProperty Attached Property
        /// </summary>
        public static readonly DependencyProperty NaturalDurationProperty =
            NaturalDurationPropertyKey.DependencyProperty;

        /// <summary>
        /// Gets the NaturalDuration property.  This dependency property 
        /// indicates the duration of the media source.
        /// </summary>
        public Duration NaturalDuration
        {
            // Open resets this to Duration.Forever, and mediaSource_MediaOpened copies the
            // source's value in.
            get { return (Duration)GetValue(NaturalDurationProperty); }
            protected set { SetValue(NaturalDurationPropertyKey, value); }
        }

        /// <summary>
        /// Handles changes to the NaturalDuration property.
        /// </summary>
        private static void NaturalPropertyChangedCallback(DependencyObject dependencyObject,
            DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
        }


        #endregion

        #region FrameWidth

        /// <summary>
        /// FrameWidth Read-Only Dependency Property
        /// </summary>
        protected static readonly DependencyPropertyKey FrameWidthPropertyKey =
            DependencyProperty.RegisterReadOnly(
                "FrameWidth",
                typeof(uint),
                typeof(MediaPlayer),
                new PropertyMetadata(0U, PropertyChangedCallback));


        /// <summary>
        /// FrameWidth Dependency Property
        /// </summary>
        public static readonly DependencyProperty FrameWidthProperty = FrameWidthPropertyKey.DependencyProperty;

        /// <summary>
        /// Gets the FrameWidth property.  This dependency property 
        /// indicates the current frame width of the media source.
        /// </summary>
        public uint FrameWidth
        {
            // Written only through FrameWidthPropertyKey when the stream info changes; it stays 0
            // until then.
            get { return (uint)GetValue(FrameWidthProperty); }
        }




        #endregion

        #region FrameHeight

        /// <summary>
        /// FrameHeight Read-Only Dependency Property
        /// </summary>
        protected static readonly DependencyPropertyKey FrameHeightPropertyKey =
            DependencyProperty.RegisterReadOnly(
                "FrameHeight",
                typeof(uint),
                typeof(MediaPlayer),
                new PropertyMetadata(0U, PropertyChangedCallback));


        /// <summary>
        /// FrameHeight Dependency Property
        /// </summary>
        public static readonly DependencyProperty FrameHeightProperty = FrameHeightPropertyKey.DependencyProperty;

        /// <summary>
        /// Gets the FrameHeight property.  This dependency property 
        /// indicates the current frame height of the media source.
        /// </summary>
        public uint FrameHeight
        {
            // Written only through FrameHeightPropertyKey when the stream info changes; it stays 0
            // until then.
            get { return (uint)GetValue(FrameHeightProperty); }
        }



        #endregion

        #region FPS

        /// <summary>
        /// FPS  Dependency Property
        /// </summary>
        public static readonly DependencyProperty FpsProperty =
            DependencyProperty.Register(
                "Fps",
                typeof(int),
                typeof(MediaPlayer),
                new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsRender,
                    PropertyChangedCallback));

        /// <summary>
        /// Gets or sets the FPS property.   
        /// </summary>
        public int Fps
        {
            // Copied from the source when media opens and on every stream info change.
            get { return (int)GetValue(FpsProperty); }
            private set { SetValue(FpsProperty, value); }
        }

        /// <summary>
        /// Handles changes to the FPS property.
        /// </summary>
        private static void PropertyChangedCallback(DependencyObject dependencyObject,
            DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
        }

        #endregion



        #region BitrateProperty

        /// <summary>
        /// Bitrate Dependency Property
        /// </summary>
        public static readonly DependencyProperty BitrateProperty =
            DependencyProperty.Register(
                "Bitrate",
                typeof(uint),
                typeof(MediaPlayer),
                new FrameworkPropertyMetadata(0U, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Gets or sets the Bitrate property.  This dependency property 
        /// indicates the bitrate of the media source.
        /// </summary>
        public uint Bitrate {
            get { return (uint)GetValue(BitrateProperty); }
            private set { SetValue(BitrateProperty, value); }
        }



        #endregion

        /// <summary>
        /// Codec of media source.
        /// </summary>
        public string Codec { get; private set; }

        #region Position
        /// <summary>
        /// Position  Dependency Property
        /// </summary>
        public static readonly DependencyProperty PositionProperty =
            DependencyProperty.Register(
                "Position",
                typeof(TimeSpan),
                typeof(MediaPlayer),
                new PropertyMetadata(new TimeSpan(0), PositionPropertyChangedCallback));

        /// <summary>
        /// Gets or sets the Position property. 
        /// </summary>
        public TimeSpan Position {
            // mediaSource_PositionChanged updates this from the source. Writing it does not seek,
            // because its changed callback is empty; SetPosition does the seeking.
            get { return (TimeSpan)GetValue(PositionProperty); }
            protected set { SetValue(PositionProperty, value); }
        }


        /// <summary>
        /// Handles changes to the Position property. 
        /// </summary>
        private static void PositionPropertyChangedCallback(DependencyObject dependencyObject,
            DependencyPropertyChangedEventArgs eventArgs)
        {
        }

        #endregion

        /// <summary>
        /// Values of zero or below become 1.0, so -2 gives 1.0 and 1.78 is kept. NaN fails the
        /// comparison and is stored as given. OnRenderSizeChanged reads the source's
        /// OriginalFrameSize itself and does not use this value.
        /// </summary>
        public double AspectRatio
        {
            get { return _aspectRatio; }
            set
            {
                if (value <= 0.0) {
                    _aspectRatio = 1.0;
                    return;
                }
                _aspectRatio = value;
            }
        }

        /// <summary>
        /// Forwards straight to HwndControl.BottomOffset, so the value is kept on the hosted
        /// control and not in this class.
        /// </summary>
        public int SnapShootLabelBottomOffset
        {
            get { return HwndControl.BottomOffset; }
            set { HwndControl.BottomOffset = value; }
        }

        /// <summary>
        /// The hosted control's double click is subscribed here so that it reaches WPF listeners as
        /// MouseDoubleClick.
        /// </summary>
        public MediaPlayer() {
            InitializeComponent();
            this.IsVisibleChanged += MediaPlayer_IsVisibleChanged;
            HwndControl.MouseDoubleClick += HwndControl_OnMouseDoubleClick;
        }

        private void MediaPlayer_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) {
        }

        /// <summary>
        /// Letterboxes the host by setting margins, so the picture keeps the source ratio inside
        /// the new size. Nothing is adjusted while no source is open, and the base call always
        /// runs.
        /// </summary>
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo) {
            if (_mediaSource != null) {
                if (HwndControlHost.Child != null) {
                    // Repaints the native window, because its visible area changes with the
                    // margins set below.
                    InvalidateRgn(HwndControlHost.Child.Handle, IntPtr.Zero);
                }
                // An unknown (NaN) ratio falls through to zero margins, so the picture fills the
                // whole control.
                if (OriginalAspectRatio && !Double.IsNaN(_mediaSource.OriginalFrameSize.AspectRatio)) {
                    // This is the height the picture needs at full width. At 800x300 with a 16:9
                    // ratio it is 800/1.778, about 450, which exceeds 300, so the picture is
                    // fitted to the height instead.
                    int heightAtFullWidth = (int)(sizeInfo.NewSize.Width / _mediaSource.OriginalFrameSize.AspectRatio);
                    if (heightAtFullWidth > sizeInfo.NewSize.Height) {
                        int widthAtFullHeight = (int)(sizeInfo.NewSize.Height * _mediaSource.OriginalFrameSize.AspectRatio);
                        // Continuing the 800x300 example: 300*1.778 gives 533, so each side gets
                        // (800-533)/2, about 133.5 pixels of margin.
                        var widthMargin = (sizeInfo.NewSize.Width - widthAtFullHeight) / 2;
                        HwndControlHost.Margin = new Thickness(widthMargin, 0, widthMargin, 0);
                    }
                    else {
                        // At 400x400 with a 16:9 ratio the full-width height is 225, so the top
                        // and bottom each get (400-225)/2, or 87.5 pixels.
                        double heightMargin = (sizeInfo.NewSize.Height - heightAtFullWidth) / 2;
                        HwndControlHost.Margin = new Thickness(0, heightMargin, 0, heightMargin);
                    }
                }
                else {
                    HwndControlHost.Margin = new Thickness(0);
                }
            }
            base.OnRenderSizeChanged(sizeInfo);
        }

        /// <summary>
        /// Tests writability by creating a randomly named file with a 1-byte buffer and
        /// DeleteOnClose, so the probe file disappears when the using block disposes it. Any
        /// exception, such as access denied or a missing path, gives false, or is rethrown when
        /// throwIfFails is set.
        /// </summary>
        public bool IsDirectoryWritable(string dirPath, bool throwIfFails = false) {
            try {
                using (File.Create(
                    Path.Combine(dirPath, Path.GetRandomFileName()),
                    1,
                    FileOptions.DeleteOnClose)) { }
                return true;
            }
            catch {
                if (throwIfFails)
                    throw;
                else
                    return false;
            }
        }

        /// <summary>
        /// Starts a series of count snapshots, interval seconds apart, named from fileName. It
        /// returns at once with no source, throws ArgumentException for blank names, and shows a
        /// dialog instead of starting when the folder can't be used.
        /// </summary>
        public void SaveSnapshot(string directoryPath, string fileName, int interval, int count) {
            if (_mediaSource == null) {
                return;
            }
            if (string.IsNullOrWhiteSpace(directoryPath) || string.IsNullOrWhiteSpace(fileName))
                throw new ArgumentException();
            // A failed create only shows a message; the check below decides whether to go on.
            if (!Directory.Exists(directoryPath)) {
                try {
                    Directory.CreateDirectory(directoryPath);
                }
                catch (Exception) {
                    MessageBox.Show(Resource.SnapshotDirCreateError);
                }
            }
            if (!Directory.Exists(directoryPath) || !IsDirectoryWritable(directoryPath)) {
                // The modal dialog is owned by the application's main window, and no series starts
                // after it.
                var dialog = new SnapshootDirNotAvaliableDialog() {Owner = System.Windows.Application.Current.MainWindow};
                dialog.ShowDialog();
                return;
            }
            // Cancels any running series before the shared fields are overwritten.
            CancelSnapshotSeries();
            _directoryPath = directoryPath;
            _filename = fileName;
            _snapCount = count;
            _snapInterval = interval;

            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            // The lambda keeps the token it captured, so a later SaveSnapshot that swaps _cts
            // cannot stop this task through the new source.
            _snapTask = Task.Factory.StartNew(() => {
                // A count of 0 or less means the loop body never runs and no image is taken.
                while (_snapCount > 0) {
                    if (token.IsCancellationRequested)
                        return;
                    // Colons and slashes become dashes so the name is valid in a file path; a
                    // timestamp down to ten-thousandths of a second follows an underscore.
                    var tmpName =
                        $"{_filename.Replace(":", "-").Replace("/", "-")}_{DateTime.Now.ToString("dd-MM-yyyy_HH-mm-ss.ffff")}";
                    var fullPath = directoryPath + '\\' + tmpName + ".png";
                    // On a clash "(1)" is appended again and again: "cam_T" becomes "cam_T(1)",
                    // then "cam_T(1)(1)", until no .png file of that name exists.
                    while (File.Exists(fullPath)) {
                        tmpName += "(1)";
                        fullPath = directoryPath + '\\' + tmpName + ".png";
                    }
                    // Receives the folder and the name without extension; the existence check
                    // above assumes the source adds ".png".
                    _mediaSource.SaveSnapshoot(_directoryPath, tmpName);
                    // The label and the events run through PlayerUtils.RunUiThreadAction, because
                    // this loop runs on a task and not on the control's thread.
                    PlayerUtils.RunUiThreadAction(
                        delegate {
                            HwndControl.ShowSnapshotLabel();
                            RaiseOnSnapshoot(new RoutedEventArgs());
                        });
                    // A cancel during the capture skips the decrement and the sleep, so the task
                    // ends at once.
                    if (token.IsCancellationRequested)
                        return;
                    _snapCount--;
                    // With interval 2 and count 3 this takes three images about two seconds apart,
                    // plus a final 2-second sleep before the task ends. A cancel during the sleep
                    // is noticed only when the task wakes.
                    Thread.Sleep(_snapInterval * 1000);
                }
            }, token);
        }

        public void CancelSnapshotSeries() {
            // Cancels only a task that is still running; a finished, cancelled or faulted task is
            // left alone.
            if (_cts != null && _snapTask != null && !_snapTask.IsCompleted && !_snapTask.IsCanceled &&
                !_snapTask.IsFaulted)
                _cts.Cancel();
        }

        /// <summary>
        /// Binds a source to the native window. Null only resets the duration, a call before Loaded
        /// is put off, and any current source is closed first.
        /// </summary>
        public void Open(IMediaSource mediaSource) {
            NaturalDuration = Duration.Forever;
            if (mediaSource == null)
                return;
            if (!this.IsLoaded) {
                _tmpMediaSource = mediaSource;
                return;
            }
            // Closing first detaches the old source's handlers, so its late events can't overwrite
            // this player's properties.
            if (_mediaSource != null) {
                Close();
            }
            

            
            _mediaSource = mediaSource;
            // Handlers are attached before Open so that events raised during opening are caught;
            // the attach also replays the open handling for a source that is already open.
            AttachMediaSourceEvents(_mediaSource);

            try
            {
                // The source renders into the HwndControl's native handle, which is why this must
                // wait until the control is loaded.
                mediaSource.Open(this.HwndControl.Handle);
                HwndControlHost.Refresh();
                // The aspect flag is pushed after Open, so the source receives it once it is bound
                // to the window.
                mediaSource.IsOriginalAspectRatio = OriginalAspectRatio;
            }
            catch (ResourceLoadException)
            {
                // Detaching stops further events, and setting Error raises MediaFailed through the
                // State callback. _mediaSource still refers to the failed source, so a later Close
                // calls its Close.
                DettachMediaSourceEvents(_mediaSource);
                State = MediaPlayerState.Error;
            }
            catch (Exception)
            {
                DettachMediaSourceEvents(_mediaSource);
                State = MediaPlayerState.Error;
            }
        }

        private void AttachMediaSourceEvents(IMediaSource mediaSource) {
            mediaSource.StateChanged += MediaSourceStateChanged;
            mediaSource.PositionChanged += mediaSource_PositionChanged;
            mediaSource.MediaEnded += mediaSource_MediaEnded;
            mediaSource.MediaOpened += mediaSource_MediaOpened;
            mediaSource.StreamInfoCahnged += MediaSourceOnStreamInfoCahnged;

            // Covers a source that was opened elsewhere and will not raise MediaOpened again.
            CheckMediaSourceState();
        }

        /// <summary>
        /// Refreshes the stream details and the frame size, then recomputes the margins, because a
        /// new frame size changes the letterbox.
        /// </summary>
        private void MediaSourceOnStreamInfoCahnged(object sender, EventArgs eventArgs) {
            PlayerUtils.RunUiThreadAction(delegate {
                if (_mediaSource != null) {
                    Fps = _mediaSource.Fps;
                    Bitrate = _mediaSource.Bitrate;
                    SetValue(FrameWidthPropertyKey, _mediaSource.OriginalFrameSize.Width);
                    SetValue(FrameHeightPropertyKey, _mediaSource.OriginalFrameSize.Height);
                    Codec = _mediaSource.CodecType.ToString();
                    OnRenderSizeChanged(new SizeChangedInfo(this, RenderSize, true, true));
                }
            });
        }

        private void CheckMediaSourceState() {
            // Any status other than Closed, Error or Opening counts as opened, so the open
            // handling runs right away for that source.
            if (_mediaSource != null && _mediaSource.Status != MediaSourceStatus.Closed &&
                _mediaSource.Status != MediaSourceStatus.Error && _mediaSource.Status != MediaSourceStatus.Opening) {
                mediaSource_MediaOpened(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Copies the source's details into the properties on the UI path and then raises
        /// MediaOpened, so handlers can already read Fps, Bitrate, Codec and NaturalDuration.
        /// </summary>
        private void mediaSource_MediaOpened(object sender, EventArgs e)
        {
            
            
            PlayerUtils.RunUiThreadAction(delegate
            {
                // The repaint runs before the null check, so it also happens when the source was
                // closed before this delegate ran.
                InvalidateRgn(HwndControlHost.Child.Handle, IntPtr.Zero);
                if (_mediaSource == null)
                    return;
                // Sound is pushed only when enabled; a disabled flag leaves the source's own sound
                // setting as it is.
                if(IsSoundEnabled)
                {
                    _mediaSource.IsSoundEnabled = IsSoundEnabled;
                    _mediaSource.Volume = 1.0;
                }
                  
                NaturalDuration = _mediaSource.NaturalDuration;
                Fps = _mediaSource.Fps;
                Bitrate = _mediaSource.Bitrate;
                Codec = _mediaSource.CodecType.ToString();
                // Goes through the setter, so a zero or negative ratio from the source is stored
                // as 1.0.
                AspectRatio = _mediaSource.OriginalFrameSize.AspectRatio;
                // RenderSize is the control's current size, so the margins fit what is already on
                // screen.
                OnRenderSizeChanged(new SizeChangedInfo(this, RenderSize, true, true));
                RaiseMediaOpened(new RoutedEventArgs());


            });



        }

        /// <summary>
        /// Repaints the native window and raises MediaEnded; unlike the other handlers it does not
        /// check for a null source.
        /// </summary>
        private void mediaSource_MediaEnded(object sender, EventArgs e) {
            PlayerUtils.RunUiThreadAction(delegate {
                InvalidateRgn(HwndControlHost.Child.Handle, IntPtr.Zero);
                RaiseMediaEnded(new RoutedEventArgs());
            });
        }

        private void mediaSource_PositionChanged(object sender, EventArgs e) {
            PlayerUtils.RunUiThreadAction(delegate {
                if (_mediaSource == null)
                    return;
                // Position is updated before the event is raised, so PositionChanged handlers read
                // the new value.
                Position = _mediaSource.Position;
                RaisePositionChanged(new RoutedEventArgs());
            });
        }

        /// <summary>
        /// Must remove exactly the handlers AttachMediaSourceEvents added; a handler missed here
        /// would keep reaching this player after Close.
        /// </summary>
        private void DettachMediaSourceEvents(IMediaSource mediaSource) {
            mediaSource.StateChanged -= MediaSourceStateChanged;
            mediaSource.PositionChanged -= mediaSource_PositionChanged;
            mediaSource.MediaEnded -= mediaSource_MediaEnded;
            mediaSource.MediaOpened -= mediaSource_MediaOpened;
            mediaSource.StreamInfoCahnged -= MediaSourceOnStreamInfoCahnged;
        }

        private void MediaSourceStateChanged(object sender, EventArgs e) {
            PlayerUtils.RunUiThreadAction(delegate {
                if (_mediaSource == null)
                    return;
                // The new state is worked out from the previous player state together with the
                // source status by MediaPlayerStateExtensions.From, not from the status alone.
                State = MediaPlayerStateExtensions.From(State, _mediaSource.Status);
            });
        }

        /// <summary>
        /// InvalidOperationException from the source's Close is ignored, so the handlers are always
        /// detached and the field is always cleared. State is not changed here.
        /// </summary>
        public void Close() {
            if (_mediaSource == null)
                return;
            try {
                _mediaSource.Close();
            }
            catch (InvalidOperationException) {
            }
            DettachMediaSourceEvents(_mediaSource);
            _mediaSource = null;
        }

        /// <summary>
        /// A call before Loaded only sets _playBeforeLoad, and the Loaded handler plays once the
        /// source is open. After the source starts, the stored SpeedRatio steps are applied again.
        /// </summary>
        public void Play() {
            try {
                if (this.IsLoaded) {
                    if (_mediaSource == null)
                        return;
                    _mediaSource.Play();
                    // The source's speed methods are called here directly, not this class's
                    // wrappers, so SpeedRatio does not change. A SpeedRatio of -2 gives two
                    // DecreasePlaybackSpeed calls.
                    for (int i = 0; i < Math.Abs(SpeedRatio); i++) {
                         if (SpeedRatio > 0) {
                            _mediaSource.IncreasePlaybackSpeed();
                        } else {
                            _mediaSource.DecreasePlaybackSpeed();
                        }
                    }
                }
                else {
                    _playBeforeLoad = true;
                }
            }
            catch (InvalidOperationException) {

            }
        }

        public void ShowNextFrame() {
            if (_mediaSource == null)
                return;
            try {
                _mediaSource.ShowNextFrame();
                // Frame stepping resets the step count, so a later Play starts at normal speed.
                SpeedRatio = 0;
            }
            catch (InvalidOperationException) {

            }
        }

        public void ShowPrevFrame() {
            if (_mediaSource == null)
                return;
            try {
                _mediaSource.ShowPrevFrame();
                SpeedRatio = 0;
            }
            catch (InvalidOperationException) {

            }
        }

        /// <summary>
        /// SpeedRatio moves only when the source accepts the step, so it stays equal to the net
        /// accepted steps: two increases and one decrease leave 1.
        /// </summary>
        public bool IncreasePlaybackSpeed() {
            if (_mediaSource == null)
                return false;
            try {
                var result = _mediaSource.IncreasePlaybackSpeed();
                if (result) {
                    SpeedRatio += 1;
                }
                return result;
            }
            catch (InvalidOperationException) {
                return false;
            }
        }

        /// <summary>
        /// Mirrors IncreasePlaybackSpeed: a refused step or an InvalidOperationException returns
        /// false and leaves SpeedRatio unchanged.
        /// </summary>
        public bool DecreasePlaybackSpeed() {
            if (_mediaSource == null)
                return false;
            try {
                var result = _mediaSource.DecreasePlaybackSpeed();
                if (result) {
                    SpeedRatio -= 1;
                }
                return result;
            }
            catch (InvalidOperationException) {

                return false;
            }
        }

        public void Pause() {
            if (_mediaSource == null)
                return;
            try {
                _mediaSource.Pause();
            }
            catch (InvalidOperationException) {

            }
        }

        /// <summary>
        /// Calls the source's Play without applying the SpeedRatio steps again, unlike Play.
        /// </summary>
        public void Resume() {
            if (_mediaSource == null)
                return;
            try {
                _mediaSource.Play();
            }
            catch (InvalidOperationException) {
            }
        }
        public void Refresh() {
            if (_mediaSource == null)
                return;
            try {
                _mediaSource.Refresh();
            }
            catch (InvalidOperationException) {
            }
        }
        public void Stop() {
            if (_mediaSource == null)
                return;
            try {
                _mediaSource.Stop();
            }
            catch (InvalidOperationException) {

            }
        }

        /// <summary>
        /// Seeks in whole milliseconds. A negative span counts as its absolute value, so -5 s seeks
        /// to 5000 ms, and fractions are cut off, so 1.7 ms becomes 1.
        /// </summary>
        public void SetPosition(TimeSpan newPosition) {

            if (_mediaSource == null)
                return;
            uint newPositionMs = (uint)Math.Abs(newPosition.TotalMilliseconds);
            _mediaSource.SetPosition(newPositionMs);

        }

        /// <summary>
        /// The deferred source is opened before the deferred Play, because Play does nothing
        /// without a source.
        /// </summary>
        private void MediaPlayer_OnLoaded(object sender, RoutedEventArgs e) {
            if (_tmpMediaSource != null) {
                Open(_tmpMediaSource);
                _tmpMediaSource = null;
            }
            if (_playBeforeLoad) {
                Play();
                _playBeforeLoad = false;
            }
        }

        private void HwndControl_MouseLeave(object sender, EventArgs e) {
            // The hosted WinForms window receives the mouse itself, so its events are raised again
            // as WPF routed events on this control, with a timestamp of 0.
            var wp = new MouseEventArgs(Mouse.PrimaryDevice, 0) { RoutedEvent = MouseLeaveEvent };
            RaiseEvent(wp);
        }

        private void HwndControl_MouseEnter(object sender, EventArgs e) {
            var wp = new MouseEventArgs(Mouse.PrimaryDevice, 0) { RoutedEvent = MouseEnterEvent };
            RaiseEvent(wp);
        }

        /// <summary>
        /// A double click with no button is dropped. The routed event uses this control as its
        /// source, so listeners see the player and not the WinForms child.
        /// </summary>
        private void HwndControl_OnMouseDoubleClick(object sender, WinForms.MouseEventArgs e) {
            var btn = ConvertToWpf(e.Button);
            if (btn == null) {
                return;
            }
            RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, btn.Value) {
                RoutedEvent = MouseDoubleClickEvent,
                Source = this,
                Handled = false
            });
        }

        private void HwndControl_OnMouseDown(object sender, WinForms.MouseEventArgs e)
        {
            // Same translation as the double click: no button means no event.
            var btn = ConvertToWpf(e.Button);
            if (btn == null)
            {
                return;
            }
            RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, btn.Value)
            {
                RoutedEvent = MouseDownEvent,
                Source = this,
                Handled = false
            });
        }

        private void HwndControl_MouseUp(object sender, WinForms.MouseEventArgs e) {
            // Same translation as the mouse down: a press with no button raises nothing.
            var btn = ConvertToWpf(e.Button);
            if (btn == null) {
                return;
            }
            RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, btn.Value) {
                RoutedEvent = MouseUpEvent,
                Source = this,
                Handled = false
            });
        }

        private void HwndControl_OnMouseMove(object sender, WinForms.MouseEventArgs e)
        {
            // DragDropStart fires on every move while the left button is held, before the routed
            // MouseMove.
            if (e.Button == WinForms.MouseButtons.Left)
            {
                OnDragDropStart();
            }
            var wp = new MouseEventArgs(Mouse.PrimaryDevice, 0) { RoutedEvent = MouseMoveEvent };
            RaiseEvent(wp);
        }

        #region DragDrop

        /// <summary>
        /// Occurs when data is dropped on the player.
        /// </summary>
        public event EventHandler<WinForms.DragEventArgs> CustomDragDropEvent;

        protected virtual void RaiseCustomDragDropEvent(WinForms.DragEventArgs e)
        {
            // The handler is copied into a local first, so an unsubscribe between the check and
            // the call can't leave a null delegate to invoke.
            EventHandler<WinForms.DragEventArgs> handler = CustomDragDropEvent;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Occurs when data is dragged into the player.
        /// </summary>
        public event EventHandler<WinForms.DragEventArgs> CustomDragEnterEvent;

        protected virtual void RaiseCustomDragEnterEvent(WinForms.DragEventArgs e)
        {
            EventHandler<WinForms.DragEventArgs> handler = CustomDragEnterEvent;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Marks the start of a drag-and-drop operation.
        /// </summary>
        public event EventHandler DragDropStart;

        protected virtual void OnDragDropStart()
        {
            EventHandler handler = DragDropStart;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        #endregion

        #region StateChanged
        /// <summary>
        /// Occurs when player state changes.
        /// </summary>
        public event EventHandler StateChanged;

        protected virtual void RaiseStateChanged()
        {
            EventHandler handler = StateChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
        #endregion StateChanged

        #region Events

        /// <summary>
        /// Occurs when media is loaded and ready to play.
        /// </summary>
        public event RoutedEventHandler MediaOpened
        {
            add { AddHandler(MediaOpenedEvent, value); }
            remove { RemoveHandler(MediaOpenedEvent, value); }
        }

        /// <summary>
        /// Occurs when media reaches the end of playback.
        /// </summary>
        public event RoutedEventHandler MediaEnded
        {
            add { AddHandler(MediaEndedEvent, value); }
            remove { RemoveHandler(MediaEndedEvent, value); }
        }

        /// <summary>
        /// Occurs when the player enters the error state.
        /// </summary>
        public event RoutedEventHandler MediaFailed
        {
            add { AddHandler(MediaFailedEvent, value); }
            remove { RemoveHandler(MediaFailedEvent, value); }
        }

        /// <summary>
        /// Occurs when the current play position of the media has changed.
        /// </summary>
        public event RoutedEventHandler PositionChanged
        {
            add { AddHandler(PositionChangedEvent, value); }
            remove { RemoveHandler(PositionChangedEvent, value); }
        }

        public event RoutedEventHandler OnSnapshot
        {
            add { AddHandler(OnSnapshotEvent, value); }
            remove { RemoveHandler(OnSnapshotEvent, value); }

        }

        protected virtual void RaiseOnSnapshoot(RoutedEventArgs args) {
            // The args parameter is ignored; new args carry OnSnapshotEvent with this player as
            // source. The routed event fires before the plain delegate.
            RaiseEvent(new RoutedEventArgs(OnSnapshotEvent, this));
            if (OnSnapshotEventHandler != null) {
                OnSnapshotEventHandler(this, EventArgs.Empty);
            }
        }

        protected virtual void RaiseFailedEvent(RoutedEventArgs args) {
            RaiseEvent(new RoutedEventArgs(MediaFailedEvent, this));
        }

        #endregion

        protected virtual void RaiseMediaOpened(RoutedEventArgs e)
        {
            RaiseEvent(new RoutedEventArgs(MediaOpenedEvent, this));
        }

        protected virtual void RaisePositionChanged(RoutedEventArgs args) {
            RaiseEvent(new RoutedEventArgs(PositionChangedEvent, this));
        }

        protected virtual void RaiseMediaEnded(RoutedEventArgs args) {
            RaiseEvent(new RoutedEventArgs(MediaEndedEvent, this));
        }
        void HwndControl_OnDragEnter(object sender, WinForms.DragEventArgs e)
        {
            // Drags that start from this same player are ignored; all others are forwarded with
            // the original WinForms args.
            if (sender.Equals(this))
            {
                return;
            }
            RaiseCustomDragEnterEvent(e);
        }

        void HwndControl_OnDragDrop(object sender, WinForms.DragEventArgs e)
        {
            // As with DragEnter, a drop from this player itself is dropped, and others go to
            // CustomDragDropEvent.
            if (sender.Equals(this))
            {
                return;
            }
            RaiseCustomDragDropEvent(e);
        }

        /// <summary>
        /// MouseButtons is a flags enum, so a combined value such as Left with Right matches no
        /// case and throws ArgumentOutOfRangeException; None maps to null, and the callers skip
        /// null.
        /// </summary>
        private MouseButton? ConvertToWpf(WinForms.MouseButtons winformButton) {
            switch (winformButton) {
                case WinForms.MouseButtons.Left:
                    return MouseButton.Left;
                case WinForms.MouseButtons.None:
                    return null;
                case WinForms.MouseButtons.Right:
                    return MouseButton.Right;
                case WinForms.MouseButtons.Middle:
                    return MouseButton.Middle;
                case WinForms.MouseButtons.XButton1:
                    return MouseButton.XButton1;
                case WinForms.MouseButtons.XButton2:
                    return MouseButton.XButton2;
                default:
                    throw new ArgumentOutOfRangeException("winformButton");
            }
        }

        public void Dispose()
        {
            // The children are cleared first so the host leaves the visual tree before the host
            // and the WinForms control are disposed. The media source is not closed here, but it
            // no longer reaches this player, and a running snapshot series is cancelled.
            CancelSnapshotSeries();
            if (_mediaSource != null)
                DettachMediaSourceEvents(_mediaSource);
            ControlHostElement.Children.Clear();
            HwndControlHost.Dispose();
            HwndControl.Dispose();
        }
    }
}
