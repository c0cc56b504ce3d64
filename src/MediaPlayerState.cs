using System;
using MediaSourcePlayer.MediaSource;
using System.Windows;
using System.Windows.Forms.Integration;
using UserControl = System.Windows.Controls.UserControl;

namespace MediaSourcePlayer
{
    public enum MediaPlayerState
    {
        Error,
        Playing,
        Stopped,
        Paused,
        Buffering,
        Opening,
        Closed
    }

    public static class MediaPlayerStateExtensions
    {
        /// <summary>
        /// The player state of the same name as the source status; a status with no such state
        /// leaves the previous state.
        /// </summary>
        public static MediaPlayerState From(MediaPlayerState previous, MediaSourceStatus status)
        {
            MediaPlayerState state;
            if (Enum.TryParse(status.ToString(), out state) && Enum.IsDefined(typeof(MediaPlayerState), state))
            {
                return state;
            }
            return previous;
        }
    }
}
