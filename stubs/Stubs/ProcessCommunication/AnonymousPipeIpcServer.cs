/*
 * Stand-in for the ProcessCommunication library: framed messages between a program and the child
 * process it starts, over a pair of inheritable anonymous pipes. A message is a header (the command
 * as a ushort, then the payload's length as an int, little-endian) followed by the payload.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace ProcessCommunication
{
    public enum Commands : ushort
    {
        Load,
        Init,
        Frame,
        Play,
        Pause,
        Stop,
        Alive,
        Refresh,
        Info,
        StreamInfo,
        Volume,
        EnableSound,
        DisableSound,
        OriginalAspectRatio,
        Increase,
        Decrease,
        SaveSnapshoot,
        Error,
        ProcError
    }

    public struct MessageHeader
    {
        public const int Size = 6;

        public ushort Cmd;
        public int Length;
    }

    public class Message
    {
        public Message(MessageHeader header, byte[] payload)
        {
            Header = header;
            Payload = payload;
        }

        public MessageHeader Header { get; private set; }
        public byte[] Payload { get; private set; }
    }

    public class MessageEventArgs : EventArgs
    {
        public MessageEventArgs(Message message)
        {
            Message = message;
        }

        public Message Message { get; private set; }
    }

    public class AnonymousPipeIpcServer
    {
        private readonly PipeStream _in;
        private readonly PipeStream _out;

        /// <summary>
        /// Raised on the reader thread for each message from the other side.
        /// </summary>
        public event EventHandler<MessageEventArgs> NewMessageEvent;

        /// <summary>
        /// Empty handles make a new pair of pipes for a child process, whose client ends OutHandle
        /// and InHandle name. The child passes the two it was given, OutHandle then InHandle, to
        /// join them; its reader thread then keeps it running until the pipe ends.
        /// </summary>
        public AnonymousPipeIpcServer(string inHandle, string outHandle)
        {
            bool isServer = string.IsNullOrEmpty(inHandle);
            if (isServer)
            {
                _in = new AnonymousPipeServerStream(PipeDirection.In, HandleInheritability.Inheritable);
                _out = new AnonymousPipeServerStream(PipeDirection.Out, HandleInheritability.Inheritable);
            }
            else
            {
                _in = new AnonymousPipeClientStream(PipeDirection.In, inHandle);
                _out = new AnonymousPipeClientStream(PipeDirection.Out, outHandle);
            }
            new Thread(ReadMessages) { IsBackground = isServer }.Start();
        }

        public string OutHandle
        {
            get { return ((AnonymousPipeServerStream)_out).GetClientHandleAsString(); }
        }

        public string InHandle
        {
            get { return ((AnonymousPipeServerStream)_in).GetClientHandleAsString(); }
        }

        /// <summary>
        /// Called once the child has started, so that the pipes end when the child does.
        /// </summary>
        public void DisposeLocalCopyOfClientHandles()
        {
            ((AnonymousPipeServerStream)_out).DisposeLocalCopyOfClientHandle();
            ((AnonymousPipeServerStream)_in).DisposeLocalCopyOfClientHandle();
        }

        /// <summary>
        /// Writes one message; a message to a side that is gone is dropped.
        /// </summary>
        public void SendMessage(ushort cmd, byte[] payload = null)
        {
            payload = payload ?? new byte[0];
            var frame = new byte[MessageHeader.Size + payload.Length];
            BitConverter.TryWriteBytes(frame.AsSpan(0), cmd);
            BitConverter.TryWriteBytes(frame.AsSpan(2), payload.Length);
            payload.CopyTo(frame, MessageHeader.Size);
            lock (_out)
            {
                try
                {
                    _out.Write(frame, 0, frame.Length);
                    _out.Flush();
                }
                catch (IOException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        /// <summary>
        /// Ends both pipes; the reader thread stops at its next read, so a handler may call it.
        /// </summary>
        public void Close()
        {
            lock (_out)
            {
                _out.Dispose();
            }
            _in.Dispose();
        }

        private void ReadMessages()
        {
            var head = new byte[MessageHeader.Size];
            try
            {
                while (true)
                {
                    _in.ReadExactly(head);
                    var header = new MessageHeader { Cmd = BitConverter.ToUInt16(head, 0), Length = BitConverter.ToInt32(head, 2) };
                    var payload = new byte[header.Length];
                    _in.ReadExactly(payload);
                    var handler = NewMessageEvent;
                    if (handler != null)
                        handler(this, new MessageEventArgs(new Message(header, payload)));
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }
}
