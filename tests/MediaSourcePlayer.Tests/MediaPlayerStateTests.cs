/*
 * Checks that MediaPlayerStateExtensions.From maps every MediaSourceStatus to the MediaPlayerState
 * of the same name, and that a value outside the enum keeps the previous state, here Paused.
 */
using System;
using MediaSourcePlayer.MediaSource;
using Xunit;

namespace MediaSourcePlayer.Tests
{
    public class MediaPlayerStateTests
    {
        [Fact]
        public void EachSourceStatusGivesTheStateOfTheSameName()
        {
            foreach (MediaSourceStatus status in Enum.GetValues(typeof(MediaSourceStatus)))
            {
                var state = MediaPlayerStateExtensions.From(MediaPlayerState.Closed, status);
                Assert.Equal(status.ToString(), state.ToString());
            }
            Assert.Equal(MediaPlayerState.Paused, MediaPlayerStateExtensions.From(MediaPlayerState.Paused, (MediaSourceStatus)99));
        }
    }
}
