using System;

namespace MediaSourcePlayer
{
    /// <summary>
    /// A media source could not load its media; MediaPlayer.Open puts the player into Error.
    /// </summary>
    public class ResourceLoadException : Exception
    {
    }
}
