using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace MediaSourcePlayer.Tests
{
    /// <summary>
    /// Small YUV4MPEG2 media that the tests write, and waiting for what a source does on its own threads.
    /// </summary>
    internal static class TestMedia
    {
        public static byte[] Y4mHeader(int width, int height, int fps)
        {
            return Encoding.ASCII.GetBytes(string.Format("YUV4MPEG2 W{0} H{1} F{2}:1 Ip A1:1 C420jpeg\n", width, height, fps));
        }

        /// <summary>
        /// A frame whose every byte is the frame's number.
        /// </summary>
        public static byte[] Y4mFrame(int width, int height, int number)
        {
            return Encoding.ASCII.GetBytes("FRAME\n").Concat(Enumerable.Repeat((byte)number, width * height * 3 / 2)).ToArray();
        }

        public static bool WaitUntil(Func<bool> condition, int milliseconds = 5000)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.ElapsedMilliseconds > milliseconds)
                    return false;
                Thread.Sleep(20);
            }
            return true;
        }
    }

    /// <summary>
    /// A test class with a folder of its own, deleted after each test.
    /// </summary>
    public abstract class TemporaryDirectoryTest : IDisposable
    {
        protected readonly string TestDirectory = Directory.CreateTempSubdirectory("media-source-player").FullName;

        public void Dispose()
        {
            Directory.Delete(TestDirectory, true);
        }
    }
}
