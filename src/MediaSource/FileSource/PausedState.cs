/*
 * The paused state. Entering it pauses the native player, and frame stepping works only here and
 * refreshes the position. Seeks fall through to StateBase, which stores them for PlayingState to
 * apply once Play moves back there. Stop and Close move to StoppedState and ClosedState.
 */
#region

using NativePlayerWrap;

#endregion

namespace MediaSourcePlayer.MediaSource.FileSource
{
    partial class FileMediaSource
    {
        private class PausedState : StateBase
        {
            #region Constructors

            public PausedState(FileMediaSource context)
                : base(context)
            {
            }

            #endregion

            #region Overrides of StateBase

            public override void Accept()
            {
                // The native pause is skipped when the state is re-entered from itself.
                if (Context.PreviousState != this)
                {
                    NativePlayer.Pause(Context.PlayerIntPtr);
                }
            }

            #region Info

            public override MediaSourceStatus Status { get { return MediaSourceStatus.Paused; } }

            #endregion

            public override void SwitchOff()
            {
            }

            public override void Open(System.IntPtr windowHandle) { }
            public override void Play()
            {
                Context.GoToPlayingState();
            }

            public override void ShowNextFrame()
            {

                NativePlayer.MoveToNextFrame(Context.PlayerIntPtr);
                // Reads the player's new position into the shared field and raises PositionChanged
                // on a new thread.
                UpdateCurrentPlaybackPosition();
            }

            public override void ShowPrevFrame()
            {
                NativePlayer.MoveToPreviousFrame(Context.PlayerIntPtr);
                UpdateCurrentPlaybackPosition();
            }

            public override void Pause() { }

            public override void Stop()
            {
                Context.GoToStoppedState();
            }

            public override void Close()
            {
                Context.GoToClosedState();
            }

            #endregion
        }
    }
}
