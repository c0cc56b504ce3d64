using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using MediaSourcePlayer.MediaSource;
using MediaSourcePlayer.MediaSource.StreamSource;
using MediaSourcePlayer.MediaSource.TcpStream;
using Xunit;

namespace MediaSourcePlayer.Tests
{
    public class StreamMediaSourceTests : TemporaryDirectoryTest
    {
        /// <summary>
        /// A relay or camera on loopback: to one reader it sends a 32x16 YUV4MPEG2 stream at 25 fps,
        /// a frame every 20 ms, for at most 30 seconds.
        /// </summary>
        private static IPEndPoint StartStreamServer()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task.Run(() =>
            {
                using (var client = listener.AcceptTcpClient())
                using (var stream = client.GetStream())
                {
                    try
                    {
                        stream.Write(TestMedia.Y4mHeader(32, 16, 25));
                        for (int number = 0; number < 1500; number++)
                        {
                            stream.Write(TestMedia.Y4mFrame(32, 16, number));
                            Thread.Sleep(20);
                        }
                    }
                    catch (IOException)
                    {
                    }
                }
                listener.Stop();
            });
            return (IPEndPoint)listener.LocalEndpoint;
        }

        private static int[] DecoderProcessIds()
        {
            return Process.GetProcesses().Where(p => p.ProcessName.StartsWith("GarvolixVssDec")).Select(p => p.Id).ToArray();
        }

        /// <summary>
        /// Opens and plays the source until the stream's header and a frame have reached its
        /// decoder; returns the decoder process.
        /// </summary>
        private static Process StartPlaying(StreamMediaSource source)
        {
            int opened = 0;
            source.MediaOpened += delegate { Interlocked.Increment(ref opened); };
            var earlierDecoders = DecoderProcessIds();

            source.Open(IntPtr.Zero);
            source.Play();
            Assert.True(TestMedia.WaitUntil(() => source.Status == MediaSourceStatus.Playing && opened == 1));
            Assert.True(TestMedia.WaitUntil(() => source.OriginalFrameSize.Width == 32 && source.OriginalFrameSize.Height == 16
                                                  && source.Fps == 25 && source.HasVideo));
            return Process.GetProcessById(DecoderProcessIds().Except(earlierDecoders).Single());
        }

        private void PlaysAndCloses(StreamMediaSource source)
        {
            var decoder = StartPlaying(source);
            source.SaveSnapshoot(TestDirectory, "snapshot");
            Assert.True(TestMedia.WaitUntil(() => File.Exists(Path.Combine(TestDirectory, "snapshot.png"))));

            source.Close();
            Assert.Equal(MediaSourceStatus.Closed, source.Status);
            Assert.True(decoder.WaitForExit(5000));
        }

        [Fact]
        public void PlaysAStreamFromATcpRelay()
        {
            var relay = new TcpRetranslatorStream(StartStreamServer(), 1);
            PlaysAndCloses(new StreamMediaSource(relay, StreamOpenMode.OSM_REALTIME));
        }

        [Fact]
        public void PlaysAnRtspPath()
        {
            var camera = StartStreamServer();
            PlaysAndCloses(new StreamMediaSource(string.Format("rtsp://{0}:{1}/stream", camera.Address, camera.Port)));
        }

        [Fact]
        public void ClosesWhenTheDecoderDies()
        {
            var source = new StreamMediaSource(new TcpRetranslatorStream(StartStreamServer(), 1), StreamOpenMode.OSM_REALTIME);
            StartPlaying(source).Kill();
            Assert.True(TestMedia.WaitUntil(() => source.Status == MediaSourceStatus.Closed));
        }

        [Fact]
        public void AnUnreachableRtspPathGivesError()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var source = new StreamMediaSource(string.Format("rtsp://127.0.0.1:{0}/stream", port));
            source.Open(IntPtr.Zero);
            Assert.True(TestMedia.WaitUntil(() => source.Status == MediaSourceStatus.Error));
        }
    }
}
