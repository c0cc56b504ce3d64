/*
 * Creates and queries the native player. All of the opening work happens inside Accept, which ends
 * by moving the source to StoppedState on success or ErrorState on failure, so this state is
 * current only while Accept runs; its command methods are empty.
 */
#region

using NativePlayerWrap;

#endregion

namespace MediaSourcePlayer.MediaSource.FileSource
{
    partial class FileMediaSource
    {
        private class OpeningState : StateBase
        {
            #region Constructors

            public OpeningState(FileMediaSource context)
                : base(context)
            {
            }

            #endregion

            #region Overrides of StateBase

            public override void Accept()
            {
                // The native player receives the file path, the vendor Id, the media-ended
                // delegate kept alive on Context and the window handle stored by Open.
                Context.PlayerIntPtr =
                    NativePlayer.GetPlayer(Context.FilePath, Context.Vendor.Id, null,
                        Context.MediaEndedCallback, Context._windowHandle);

                if (Context.PlayerIntPtr == System.IntPtr.Zero)
                {
                    Context.GoToErrorState();
                    return;
                }

                // Fills Context.StreamInfo, which the StateBase info properties read. On failure,
                // ErrorState releases the handle just created.
                if (!NativePlayer.GetStreamInfo(Context.PlayerIntPtr, Context.StreamInfo))
                {
                    Context.GoToErrorState();
                    return;
                }

                // Assigning the stored flag to itself pushes it to the new player through the
                // setter's SetStretchMode call.
                IsOriginalAspectRatio = IsOriginalAspectRatio;
                Context.GoToStoppedState();
            }

            #region Info

            public override MediaSourceStatus Status
            {
                get { return MediaSourceStatus.Opening; }
            }

            public override void SwitchOff() { }

            public override void SetPosition(uint position) { }

            public override void Open(System.IntPtr windowHandle) { }

            public override void Play() { }

            public override void Pause() { }

            public override void Stop() { }

            public override void Close() { }

            public override void ShowNextFrame() { }
            public override void ShowPrevFrame() { }

            #endregion

            #endregion
        }
    }
}
