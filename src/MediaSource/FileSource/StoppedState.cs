/*
 * The stopped state, entered after a successful open and by Stop. It halts the native player when
 * coming from playback and accepts only a stored seek. Play moves it to PlayingState and Close to
 * ClosedState.
 */
#region

using System;
using NativePlayerWrap;

#endregion

namespace MediaSourcePlayer.MediaSource.FileSource
{
    partial class FileMediaSource
    {
        private class StoppedState : StateBase
        {
            #region Constructors

            public StoppedState(FileMediaSource context)
                : base(context)
            {
            }

            #endregion

            #region Overrides of StateBase

            public override void Accept()
            {
                // Arriving from OpeningState, the player has never started, so the native Stop is
                // called only when leaving Playing or Paused.
                if (Context.PreviousState == Context._playingState
                    ||
                    Context.PreviousState == Context._pausedState)
                {
                    NativePlayer.Stop(Context.PlayerIntPtr);
                }
            }

            public override void SetPosition(uint position)
            {
                // Only records the value, unlike StateBase.SetPosition, which also sets
                // NeedToUpdatePosition.
                Context._position = TimeSpan.FromMilliseconds(position);
            }


            #region Info

            public override MediaSourceStatus Status { get { return MediaSourceStatus.Stopped; } }

            #endregion

            public override void SwitchOff()
            {
            }

            public override void Open(System.IntPtr windowHandle) { }

            public override void Play() { Context.GoToPlayingState(); }

            public override void ShowNextFrame() { }
            public override void ShowPrevFrame() { }
            public override void Pause() { }
            public override void Stop() { }
            public override void Close() { Context.GoToClosedState(); }

            #endregion
        }
    }
}
