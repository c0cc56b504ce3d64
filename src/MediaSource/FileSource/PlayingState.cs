/*
 * The playing state. Entering it starts native playback, applies any seek stored while paused,
 * restores the volume and starts a 300 ms timer that polls stream info and position until the
 * state is switched off. Seeks go straight to the native player, speed changes are only possible
 * here, and frame stepping first drops to PausedState. Pause, Stop and Close move to the matching
 * states.
 */
#region

using System.Timers;
using NativePlayerWrap;
using JALTEVIK.Utils.Logger;
using Timer = System.Timers.Timer;

#endregion

namespace MediaSourcePlayer.MediaSource.FileSource
{
    partial class FileMediaSource
    {
        private class PlayingState : StateBase
        {
            #region Fields

            /// <summary>
            /// There is one timer per PlayingState instance, reused on each visit. Its Elapsed
            /// handler runs on a thread-pool thread without ActionsLockObject.
            /// </summary>
            private readonly Timer _getStreamInfoTimer = new Timer(300);

            #endregion

            #region Constructors

            public PlayingState(FileMediaSource context)
                : base(context)
            {
                _getStreamInfoTimer.Elapsed += _getStreamInfoTimer_Elapsed;
            }

            #endregion

            #region Private

            private void _getStreamInfoTimer_Elapsed(object sender, ElapsedEventArgs e)
            {
                GetStreamInfo();
            }

            /// <summary>
            /// Called once from Accept and then on every timer tick, about every 300 ms.
            /// </summary>
            private void GetStreamInfo()
            {
                NativePlayer.GetStreamInfo(Context.PlayerIntPtr, Context.StreamInfo);
                UpdateCurrentPlaybackPosition();
                Context.RaiseStreamInfoCahnged();
            }

            #endregion

            #region Overrides of StateBase

            public override void Accept()
            {
                // If playback cannot start, ErrorState releases the player and the rest of Accept
                // is skipped.
                if (!NativePlayer.Play(Context.PlayerIntPtr))
                {
                    Context.GoToErrorState();
                    return;
                }


                // A seek stored by StateBase.SetPosition while paused is sent after playback
                // starts, then cleared so the next visit does not repeat it.
                if (Context.NeedToUpdatePosition)
                {
                    SetPosition((uint)Context._position.TotalMilliseconds);
                    Context.NeedToUpdatePosition = false;
                }

                GetStreamInfo();
                // Assigning the stored volume back through the setter resends it to the player,
                // scaled to 0..255.
                Volume = Context._volume;

                _getStreamInfoTimer.Start();
            }

            #region Info

            public override MediaSourceStatus Status { get { return MediaSourceStatus.Playing; } }

            #endregion

            public override void SwitchOff()
            {
                _getStreamInfoTimer.Stop();
            }

            public override void SetPosition(uint position)
            {
                if (!NativePlayer.SetPlaybackPosition(Context.PlayerIntPtr, position))
                {
                    Context._logger.Error("NativePlayer.SetPlaybackPosition error. Ошибка позиционирования в файле");
                }
            }

            public override void Open(System.IntPtr windowHandle) { }
            public override void Play() { }

            public override void ShowNextFrame()
            {
                // Moving to PausedState first means the re-entered Context.ShowNextFrame is
                // handled by PausedState, which steps the frame. This relies on the lock being
                // reentrant.
                Context.GoToPausedState();
                Context.ShowNextFrame();
            }

            public override void ShowPrevFrame()
            {
                Context.GoToPausedState();
                Context.ShowPrevFrame();
            }

            public override bool IncreasePlaybackSpeed()
            {
                return NativePlayer.IncreasePlaybackSpeed(Context.PlayerIntPtr);
            }

            public override bool DecreasePlaybackSpeed()
            {
                return NativePlayer.DecreasePlaybackSpeed(Context.PlayerIntPtr);
            }

            public override void Pause()
            {
                Context.GoToPausedState();
            }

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
