/*
 * The resting state of FileMediaSource. Entering it frees the native player. From here only Open
 * moves on, to OpeningState, while other commands, seeks and media-ended reports are ignored.
 */
#region

using NativePlayerWrap;

#endregion

namespace MediaSourcePlayer.MediaSource.FileSource
{
    partial class FileMediaSource
    {
        private class ClosedState : StateBase
        {
            #region Constructors

            public ClosedState(FileMediaSource context)
                : base(context)
            {
            }

            #endregion

            #region Overrides of StateBase

            public override void Accept()
            {
                // PreviousState is null only for the first transition, made by the constructor,
                // when no player exists yet. Later entries release the handle and zero it, so
                // later IntPtr.Zero checks see that there is no player.
                if (Context.PreviousState != null && Context.PlayerIntPtr != System.IntPtr.Zero)
                {
                    NativePlayer.ReleasePlayer(Context.PlayerIntPtr);
                    Context.PlayerIntPtr = System.IntPtr.Zero;
                }
            }

            #region Info

            public override MediaSourceStatus Status { get { return MediaSourceStatus.Closed; } }

            #endregion

            public override void SwitchOff()
            {
            }

            public override void SetPosition(uint position)
            {
            }

            public override void Open(System.IntPtr windowHandle)
            {
                Context.GoToOpeningState();
            }

            public override void Play() { }

            public override void ShowNextFrame() { }
            public override void ShowPrevFrame() { }
            public override void Pause() { }
            public override void Stop() { }
            public override void Close() { }

            /// <summary>
            /// A media-ended callback that arrives while closed does not move the source to
            /// MediaEndedState.
            /// </summary>
            public override void ProcessMediaEnded() { }

            #endregion
        }
    }
}
