/*
 * Status a media source reports; the player maps each to MediaPlayerState by name.
 */
namespace MediaSourcePlayer.MediaSource
{
    public enum MediaSourceStatus
    {
        Opening = 0,
        Playing = 1,
        Buffering = 2,
        Stopped = 3,
        Paused = 4,
        Closed = 5,
        Error = 6
    }
}
