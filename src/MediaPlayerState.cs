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
}
