/*
 * A FileMediaSource state that reports Buffering status and otherwise does nothing. Its Accept and
 * SwitchOff are empty and every command override ignores its call, so while it is current no
 * native player call is made and no command leads out of it.
 */
#region

#endregion

namespace MediaSourcePlayer.MediaSource.FileSource
{
    partial class FileMediaSource
    {
        private class BufferingState : StateBase
        {
            #region Constructors

            public BufferingState(FileMediaSource context)
                : base(context)
            {
            }

            #endregion

            #region Overrides of StateBase

            /// <summary>
            /// Entering this state touches neither the native player nor the shared fields on
            /// Context.
            /// </summary>
            public override void Accept()
            {
            }

            #region Info

            public override MediaSourceStatus Status { get { return MediaSourceStatus.Buffering; } }

            #endregion

            public override void SwitchOff()
            {
            }

            public override void SetPosition(uint position)
            {
            }

            public override void Open(System.IntPtr windowHandle) { }
            public override void Play() { }

            public override void ShowNextFrame() { }
            public override void ShowPrevFrame() { }
            public override void Pause() { }

            public override void Stop() { }

            public override void Close() { }

            #endregion
        }
    }
}
