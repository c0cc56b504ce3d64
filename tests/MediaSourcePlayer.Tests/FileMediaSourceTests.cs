/*
 * Tests a file-backed media source against a short YUV4MPEG2 clip written into each test's own
 * temporary folder. OpenClip writes the clip and opens a source on it. Each test then drives the
 * source with play, pause, seek and frame-step calls and checks Status, Position, the clip's
 * properties and the MediaEnded event.
 */
using System;
using System.IO;
using System.Threading;
using MediaSourcePlayer.MediaSource;
using MediaSourcePlayer.MediaSource.FileSource;
using NativePlayerWrap;
using Xunit;

namespace MediaSourcePlayer.Tests
{
    public class FileMediaSourceTests : TemporaryDirectoryTest
    {
        /// <summary>
        /// A 16x8 clip of 50 frames at 25 fps: two seconds.
        /// </summary>
        private FileMediaSource OpenClip()
        {
            var path = Path.Combine(TestDirectory, "clip.y4m");
            // The clip goes into this test's fresh folder, and the using block closes the file
            // before the source opens it.
            using (var file = File.Create(path))
            {
                file.Write(TestMedia.Y4mHeader(16, 8, 25));
                // At 25 fps, 50 frames give the two-second NaturalDuration checked below, and each
                // frame holds 16*8*3/2 = 192 bytes of 4:2:0 data after its FRAME line.
                for (int number = 0; number < 50; number++)
                    file.Write(TestMedia.Y4mFrame(16, 8, number));
            }
            var source = new FileMediaSource(path);
            source.Open(IntPtr.Zero);
            return source;
        }

        [Fact]
        public void PlaysAFileFromOpenToItsEnd()
        {
            int ended = 0;
            var source = OpenClip();
            source.MediaEnded += delegate { Interlocked.Increment(ref ended); };

            Assert.Equal(MediaSourceStatus.Stopped, source.Status);
            Assert.Equal(new FrameSize(16, 8), source.OriginalFrameSize);
            Assert.Equal(25, source.Fps);
            Assert.Equal(TimeSpan.FromSeconds(2), source.NaturalDuration);

            source.Play();
            Assert.Equal(MediaSourceStatus.Playing, source.Status);
            Assert.True(TestMedia.WaitUntil(() => source.Position > TimeSpan.Zero));

            source.Pause();
            Assert.Equal(MediaSourceStatus.Paused, source.Status);
            // The argument is in milliseconds, so 1500 lies inside the 2000 ms clip. The seek is
            // made while paused, and the check after Play shows that it is not lost.
            source.SetPosition(1500);
            source.Play();
            Assert.True(source.Position >= TimeSpan.FromMilliseconds(1500), "a seek made while paused is kept");

            source.SaveSnapshoot(TestDirectory, "snapshot");
            Assert.True(File.Exists(Path.Combine(TestDirectory, "snapshot.png")));

            Assert.True(TestMedia.WaitUntil(() => ended > 0));
            // WaitUntil allows 5 s, which is plenty for the rest of the clip. The 300 ms sleep
            // then leaves time for a second MediaEnded, and the count must still be 1.
            Thread.Sleep(300);
            Assert.Equal(1, ended);
            source.Close();
            Assert.Equal(MediaSourceStatus.Closed, source.Status);
        }

        [Fact]
        public void AMissingFileGivesError()
        {
            // Opening a path with no file must set Status to Error, not throw out of the test.
            var source = new FileMediaSource(Path.Combine(TestDirectory, "missing.y4m"));
            source.Open(IntPtr.Zero);
            Assert.Equal(MediaSourceStatus.Error, source.Status);
        }

        [Fact]
        public void FrameSteppingWhilePlayingPausesAndMovesOneFrame()
        {
            var source = OpenClip();
            source.Play();
            Assert.True(TestMedia.WaitUntil(() => source.Position > TimeSpan.Zero));

            // Stepping while Playing first pauses the source, so the two positions read after the
            // steps are stable.
            source.ShowNextFrame();
            Assert.Equal(MediaSourceStatus.Paused, source.Status);
            var next = source.Position;
            source.ShowPrevFrame();
            // At 25 fps one frame lasts 1000 / 25 = 40 ms, so a step forward and then back differ
            // by exactly that much.
            Assert.Equal(TimeSpan.FromMilliseconds(40), next - source.Position);
            source.Close();
        }

        [Fact]
        public void SeeksPastTheEndAreIgnored()
        {
            var source = OpenClip();
            source.SetPosition(1000);
            // The clip ends at 2000 ms, so this 2500 ms seek is dropped and the earlier 1000 ms
            // seek stays as the position.
            source.SetPosition(2500);
            Assert.Equal(TimeSpan.FromSeconds(1), source.Position);
            source.Close();
        }
    }
}
