/*
 * Tests a stream media source and its TCP relay against fake servers on loopback, which feed
 * YUV4MPEG2 frames through the relay or by an rtsp address. StartServer runs a server, and
 * StartStreamServer gives it a video to send. StartPlaying opens and plays a source, waits until
 * the stream's size and rate are known, and finds the decoder process it started by comparing
 * process lists from before and after. The tests check snapshots, closing and reopening, how the
 * relay handles its handlers, and the Closed or Error status reached when the decoder is killed or
 * the address cannot be reached.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using MediaSourcePlayer.MediaSource;
using MediaSourcePlayer.MediaSource.StreamSource;
using MediaSourcePlayer.MediaSource.TcpStream;
using Entities.DeviceOriented;
using Xunit;

namespace MediaSourcePlayer.Tests
{
    public class StreamMediaSourceTests : TemporaryDirectoryTest
    {
        /// <summary>
        /// A relay or camera on loopback: to each of its first two readers it sends a 32x16
        /// YUV4MPEG2 stream at 25 fps, a frame every 20 ms, for at most 30 seconds.
        /// </summary>
        private static IPEndPoint StartStreamServer()
        {
            // The server takes two readers, which leaves room for a second connection. At one
            // frame per 20 ms, 1500 frames last 30 seconds, far longer than any wait in the tests.
            return StartServer(2, (stream, reader) =>
            {
                stream.Write(TestMedia.Y4mHeader(32, 16, 25));
                for (int number = 0; number < 1500; number++)
                {
                    stream.Write(TestMedia.Y4mFrame(32, 16, number));
                    Thread.Sleep(20);
                }
            });
        }

        /// <summary>
        /// A server on loopback that serves each of its first readers, numbered from 0 in the order
        /// they connect, on a task of its own, and ends a reader's connection when its serve
        /// returns or the reader goes.
        /// </summary>
        private static IPEndPoint StartServer(int readers, Action<NetworkStream, int> serve)
        {
            // Port 0 lets the system pick a free port. LocalEndpoint is read after Start, so the
            // returned endpoint carries the real port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task.Run(() =>
            {
                // Only the first `readers` connections are accepted. The listener then stops, so
                // any later connection attempt is refused.
                for (int reader = 0; reader < readers; reader++)
                {
                    var client = listener.AcceptTcpClient();
                    // The loop variable is copied so that each serving task keeps its own reader
                    // number, not the value the loop has since moved on to.
                    int number = reader;
                    Task.Run(() =>
                    {
                        using (client)
                        using (var stream = client.GetStream())
                        {
                            // An IOException from a reader that goes away mid-write only ends that
                            // reader's serve, and the using blocks then close its connection.
                            try
                            {
                                serve(stream, number);
                            }
                            catch (IOException)
                            {
                            }
                        }
                    });
                }
                listener.Stop();
            });
            return (IPEndPoint)listener.LocalEndpoint;
        }

        private static int[] DecoderProcessIds()
        {
            // Returns the ids of running processes whose names begin with the decoder prefix.
            // StartPlaying compares two of these lists.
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
            // This list is taken before Open so that the one decoder this source starts can be
            // told apart from decoders already running.
            var earlierDecoders = DecoderProcessIds();

            source.Open(IntPtr.Zero);
            source.Play();
            // MediaOpened must have fired exactly once for this one Open.
            Assert.True(TestMedia.WaitUntil(() => source.Status == MediaSourceStatus.Playing && opened == 1));
            // These values appear on the source's own threads, so they are polled until they match
            // the server's 32x16 stream at 25 fps.
            Assert.True(TestMedia.WaitUntil(() => source.OriginalFrameSize.Width == 32 && source.OriginalFrameSize.Height == 16
                                                  && source.Fps == 25 && source.HasVideo));
            // Single throws unless exactly one new decoder process appeared, so the test fails if
            // Open started none or several.
            return Process.GetProcessById(DecoderProcessIds().Except(earlierDecoders).Single());
        }

        private void PlaysAndCloses(StreamMediaSource source)
        {
            var decoder = StartPlaying(source);
            source.SaveSnapshoot(TestDirectory, "snapshot");
            // The snapshot file is written asynchronously, so the test waits for it rather than
            // checking at once.
            Assert.True(TestMedia.WaitUntil(() => File.Exists(Path.Combine(TestDirectory, "snapshot.png"))));

            source.Close();
            Assert.Equal(MediaSourceStatus.Closed, source.Status);
            // Close must also make the decoder process exit within five seconds.
            Assert.True(decoder.WaitForExit(5000));
        }

        [Fact]
        public void PlaysAStreamFromATcpRelay()
        {
            var relay = new TcpRetranslatorStream(StartStreamServer(), 1);
            PlaysAndCloses(new StreamMediaSource(relay, StreamOpenMode.OSM_REALTIME));
        }

        [Fact]
        public void PlaysAnRtspPathFromAnotherWorkingDirectory()
        {
            var camera = StartStreamServer();
            var workingDirectory = Directory.GetCurrentDirectory();
            // The current directory belongs to the whole process, so finally restores it even if
            // playing fails. This also keeps it out of the folder that Dispose deletes.
            Directory.SetCurrentDirectory(TestDirectory);
            try
            {
                PlaysAndCloses(new StreamMediaSource(string.Format("rtsp://{0}:{1}/stream", camera.Address, camera.Port)));
            }
            finally
            {
                Directory.SetCurrentDirectory(workingDirectory);
            }
        }

        [Fact]
        public void PlaysAgainAfterClose()
        {
            var source = new StreamMediaSource(new TcpRetranslatorStream(StartStreamServer(), 1), StreamOpenMode.OSM_REALTIME);
            var firstDecoder = StartPlaying(source);
            source.Close();
            // The server accepts up to two readers, so the second play can be served by a new
            // connection.
            StartPlaying(source);
            // The first decoder must exit, and half a second later the reopened source must still
            // be Playing despite that exit.
            Assert.True(firstDecoder.WaitForExit(5000));
            Thread.Sleep(500);
            Assert.Equal(MediaSourceStatus.Playing, source.Status);
            source.Close();
        }

        [Fact]
        public void TheRelayReadsOnceForAHandlerAddedTwice()
        {
            // The server sends 100 blocks of 100 bytes, 30 ms apart. Their bytes count up from 0
            // and wrap at 256 through the byte cast, so the 10000 bytes can be checked in order.
            var relay = new TcpRetranslatorStream(StartServer(1, (stream, reader) =>
            {
                for (int block = 0; block < 100; block++)
                {
                    stream.Write(Enumerable.Range(block * 100, 100).Select(i => (byte)i).ToArray());
                    Thread.Sleep(30);
                }
            }), 1);
            var received = new MemoryStream();
            int running = 0, overlaps = 0;
            EventHandler<FrameDataEventArgs> handler = (sender, e) =>
            {
                // running counts calls in progress, and a call that finds another still running is
                // an overlap. The 50 ms sleep is longer than the 30 ms between blocks, so calls
                // that could run at once would show up here.
                if (Interlocked.Increment(ref running) > 1)
                    Interlocked.Increment(ref overlaps);
                var bytes = new byte[e.BufferSize];
                Marshal.Copy(e.Buffer, bytes, 0, bytes.Length);
                lock (received)
                    received.Write(bytes);
                Thread.Sleep(50);
                Interlocked.Decrement(ref running);
            };
            relay.NewFrameData += handler;
            // With the handler added twice, each block would arrive twice if the relay invoked it
            // once per subscription. The exact 10000-byte sequence checked below rules that out.
            relay.NewFrameData += handler;
            Assert.True(TestMedia.WaitUntil(() => { lock (received) return received.Length == 10000; }));
            relay.NewFrameData -= handler;

            Assert.Equal(0, overlaps);
            Assert.Equal(Enumerable.Range(0, 10000).Select(i => (byte)i), received.ToArray());
        }

        [Fact]
        public void TheRelayConnectsAgainAfterItsLastHandlerLeft()
        {
            var relay = new TcpRetranslatorStream(StartServer(2, (stream, reader) =>
            {
                // Reader 0 sends nothing and blocks on ReadByte until its connection goes. Reader
                // 1 sends three bytes, so receiving them shows that the relay connected again.
                if (reader == 0)
                    stream.ReadByte();
                else
                    stream.Write(new byte[] { 1, 2, 3 });
            }), 1);
            uint received = 0;
            EventHandler<FrameDataEventArgs> handler = (sender, e) => received += e.BufferSize;

            relay.NewFrameData += handler;
            // Removing the only handler must drop the first connection, and adding it back must
            // open a new one.
            relay.NewFrameData -= handler;
            relay.NewFrameData += handler;
            Assert.True(TestMedia.WaitUntil(() => received == 3));
            relay.NewFrameData -= handler;
        }

        [Fact]
        public void ClosesWhenTheDecoderDies()
        {
            var source = new StreamMediaSource(new TcpRetranslatorStream(StartStreamServer(), 1), StreamOpenMode.OSM_REALTIME);
            // Killing the decoder that StartPlaying found must, on its own, bring the source to
            // Closed.
            StartPlaying(source).Kill();
            Assert.True(TestMedia.WaitUntil(() => source.Status == MediaSourceStatus.Closed));
        }

        [Fact]
        public void AnUnreachableRtspPathGivesError()
        {
            // Starting and then stopping a listener yields a loopback port with nothing listening,
            // so the rtsp connection is refused.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var source = new StreamMediaSource(string.Format("rtsp://127.0.0.1:{0}/stream", port));
            source.Open(IntPtr.Zero);
            // The source reaches Error on its own threads after Open returns, so the status is
            // polled.
            Assert.True(TestMedia.WaitUntil(() => source.Status == MediaSourceStatus.Error));
        }
    }
}
