/*
 * Reached from any state that keeps the default ProcessMediaEnded when the native player reports
 * the end of the file. Entering it raises MediaEnded and it reports Stopped status. Seeks are
 * ignored, and only Close leads out, to ClosedState.
 */
#region

#endregion

using NativePlayerWrap;

namespace MediaSourcePlayer.MediaSource.FileSource
{
    partial class FileMediaSource
    {
        private class MediaEndedState : StateBase
        {
            #region Constructors

            public MediaEndedState(FileMediaSource context)
                : base(context)
            {
            }

            #endregion

            #region Overrides of StateBase

            public override void Accept()
            {
                Context.RaiseMediaEnded();
            }

            #region Info

            public override MediaSourceStatus Status { get { return MediaSourceStatus.Stopped; } }

            #endregion

            public override void SwitchOff()
            {
            }

            public override void SetPosition(uint position) { }

            public override void Close()
            {
                Context.GoToClosedState();
            }

            #endregion
        }
    }
}
