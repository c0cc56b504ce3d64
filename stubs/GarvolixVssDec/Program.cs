/*
 * Stand-in for GarvolixVssDec.exe, the vendor's decoder and renderer process that StreamMediaSource
 * starts and talks to over anonymous pipes. It decodes no codec and draws into no window: it reads
 * the YUV4MPEG2 byte stream that the Frame messages carry (given an RTSP path, the same stream over
 * TCP from that URL's host and port, standing in for the camera), answers Info with the stream's
 * details and saves the last whole frame as a grey-scale PNG file. Its arguments come in the order
 * StreamMediaSource writes them: vendor, the server's OutHandle, its InHandle, open mode, RTSP path
 * or "-", window handle.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ProcessCommunication;

namespace GarvolixVssDec
{
    internal static class Program
    {
        private const int DefaultRtspPort = 554;

        private static readonly Y4mStream Stream = new Y4mStream();
        private static AnonymousPipeIpcServer _ipc;

        private static void Main(string[] args)
        {
            _ipc = new AnonymousPipeIpcServer(args[1], args[2]);
            _ipc.NewMessageEvent += OnNewMessage;
            if (args[4] != "-" && !ReadFromCamera(args[4]))
            {
                _ipc.SendMessage((ushort)Commands.Error);
                return;
            }
            _ipc.SendMessage((ushort)Commands.Load);
            _ipc.SendMessage((ushort)Commands.Init);
        }

        private static bool ReadFromCamera(string rtspPath)
        {
            var client = new TcpClient();
            try
            {
                var uri = new Uri(rtspPath);
                client.Connect(uri.Host, uri.Port < 0 ? DefaultRtspPort : uri.Port);
            }
            catch (Exception)
            {
                return false;
            }
            new Thread(() =>
            {
                var buffer = new byte[4096];
                int count;
                using (var camera = client.GetStream())
                    while ((count = camera.Read(buffer, 0, buffer.Length)) > 0)
                        Stream.Feed(buffer, count);
            }) { IsBackground = true }.Start();
            return true;
        }

        private static void OnNewMessage(object sender, MessageEventArgs e)
        {
            var payload = e.Message.Payload;
            switch ((Commands)e.Message.Header.Cmd)
            {
                case Commands.Frame:
                    Stream.Feed(payload, payload.Length);
                    break;
                case Commands.Info:
                    _ipc.SendMessage((ushort)Commands.StreamInfo, Stream.Describe());
                    break;
                case Commands.SaveSnapshoot:
                    // Two int lengths, then the folder and the file name.
                    int folderLength = BitConverter.ToInt32(payload, 0);
                    int nameLength = BitConverter.ToInt32(payload, 4);
                    Stream.SaveSnapshoot(Encoding.Default.GetString(payload, 8, folderLength),
                        Encoding.Default.GetString(payload, 8 + folderLength, nameLength));
                    break;
                case Commands.Stop:
                    _ipc.Close();
                    break;
            }
        }
    }
}
