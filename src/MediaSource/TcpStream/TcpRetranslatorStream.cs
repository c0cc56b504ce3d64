/*
 * Relays raw bytes from a TCP endpoint to subscribers as FrameDataEventArgs, presenting the
 * connection as an IStream. The first NewFrameData subscriber starts a background task that reads
 * the socket into a 1024-byte buffer and raises the event for each chunk read. Removing the last
 * subscriber cancels that task and closes the client. Adding and removing handlers, and reading
 * the handler for raising, share one lock, so starting and stopping follow the subscriber count.
 * Most IStream members return fixed values and ignore assignments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Entities.DeviceOriented;

namespace MediaSourcePlayer.MediaSource.TcpStream
{
    public class TcpRetranslatorStream : IStream
    {
        /// <summary>
        /// Replaced on every start; Close cancels the current one so the running loop exits after
        /// its next read.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        private TcpClient _client;
        private readonly IPEndPoint _ipEndPoint;
        private NetworkStream _inStream;
        private EventHandler<FrameDataEventArgs> _eventHandler;
        private EventHandler<StreamStatusChangedEventArgs> StreamStatusChangedHandler;
        /// <summary>
        /// One buffer reused by every read, so its contents hold only until the next read
        /// overwrites them.
        /// </summary>
        private byte[] _bytes = new byte[ 1024 ];
        private object _eventHandlerLockObject = new object( );
        /// <summary>
        /// The TcpClient constructor connects at once, so construction throws if the endpoint
        /// cannot be reached.
        /// </summary>
        public TcpRetranslatorStream( IPEndPoint ipEndPoint,int vendor )
        {
            _ipEndPoint = ipEndPoint;
            _client = new TcpClient( ipEndPoint.Address.ToString( ),ipEndPoint.Port );
            DeviceVendorType = vendor;
        }

        private void StartReceive( )
        {
            // Reconnects first if the earlier client is no longer connected, then captures client,
            // stream and token so the loop keeps using these even if the fields are replaced
            // later.
            ConnectToClient( );
            _cancellationTokenSource = new CancellationTokenSource( );
            var client = _client;
            var inStream = _inStream;
            var token = _cancellationTokenSource.Token;
            Task.Factory.StartNew( ( ) => ReceiveData( client,inStream,token ),token );
        }

        private void Close( )
        {
            _cancellationTokenSource.Cancel( );
            _client.Close( );
        }

        private void ConnectToClient( )
        {
            // Keeps the existing connection while it is connected; either way the stream is taken
            // from the current client.
            if( !_client.Connected )
                _client = new TcpClient( _ipEndPoint.Address.ToString( ),_ipEndPoint.Port );
            _inStream = _client.GetStream( );
        }

        private void ReceiveData( TcpClient client,NetworkStream inStream,CancellationToken token )
        {
            try
            {
                do
                {
                    // Read blocks until data arrives; zero means the peer closed the connection,
                    // which ends the loop. Cancellation is checked only after a read returns.
                    var c = inStream.Read( _bytes,0,_bytes.Length );
                    if( c <= 0 )
                        break;
                    SendBytes( _bytes,c );
                } while( !token.IsCancellationRequested );
            }
            finally
            {
                // Closes the captured client rather than the field, so a newer connection made by
                // a later restart is left alone.
                client.Close( );
            }
        }

        private void SendBytes( byte[] bytesToSend,int size )
        {
            // Copies the whole buffer but reports only the bytes read; for example a 300-byte read
            // still copies 1024 bytes and passes length 300.
            var ptr = Marshal.AllocHGlobal( bytesToSend.Length );
            Marshal.Copy( bytesToSend,0,ptr,bytesToSend.Length );

            RaiseEventHandler( this,new FrameDataEventArgs( ptr,(uint)size,0 ) );
            // Freed as soon as the handlers return, so a handler must copy the data before
            // returning and must not keep the pointer.
            Marshal.FreeHGlobal( ptr );
        }

        public event EventHandler<FrameDataEventArgs> NewFrameData
        {
            add
            {
                lock( _eventHandlerLockObject )
                {
                    // A handler already in the invocation list is not added a second time.
                    var eHandler = _eventHandler;
                    if( eHandler == null )
                    {
                        _eventHandler += value;
                    }
                    else if( !eHandler.GetInvocationList( ).Contains( value ) )
                    {
                        _eventHandler += value;
                    }

                    // Starts receiving only on the change from no subscribers to one; later
                    // subscribers share the loop that is already running.
                    if( eHandler == null && _eventHandler.GetInvocationList( ).Length == 1 )
                        StartReceive( );
                }
            }
            remove
            {
                lock( _eventHandlerLockObject )
                {
                    var eHandler = _eventHandler;
                    if( eHandler == null )
                        return; // nobody is subscribed to the event
                    if( !eHandler.GetInvocationList( ).Contains( value ) )
                        return; // the current handler is not subscribed
                    // When the last handler is removed the connection is closed; a new first
                    // subscriber reconnects through StartReceive.
                    _eventHandler -= value;
                    if( _eventHandler == null )
                    {
                        Close( );
                        return;
                    }
                    if( !_eventHandler.GetInvocationList( ).Any( ) )
                    {
                        Close( );
                    }
                }
            }
        }

        private void RaiseEventHandler( object sender,FrameDataEventArgs e )
        {
            EventHandler<FrameDataEventArgs> eHandler;
            // Copies the delegate under the lock and invokes it outside, so handlers run without
            // holding the lock that add and remove need.
            lock( _eventHandlerLockObject )
                eHandler = _eventHandler;

            if( eHandler != null )
                eHandler( sender,e );
        }

        /// <summary>
        /// Fixed values: no init bytes, audio off, a 1x1 image and empty supported lists; the
        /// setters here discard what is assigned.
        /// </summary>
        public byte[] InitBytes { get { return new byte[ 0 ]; } }
        public bool AudioIsEnabled { get { return false; } set { } }
        public ImageSize ImageSize { get { return new ImageSize( 1,1 ); } set { } }
        public IEnumerable<ImageSize> SupportedImageSizes { get { return new List<ImageSize>( ); } }

        public EncodeModes EncodeMode
        { get { return EncodeModes.Pal; } set { } }

        public AudioEncodeModes AudioEncodeMode
        { get { return AudioEncodeModes.Off; } set { } }
        public IEnumerable<EncodeModes> SupportedEncodeModes { get { return new List<EncodeModes>( ); } }
        public int BitRate { get { return 100000; } set { } }
        public byte FrameRate { get { return 100; } set { } }
        public byte KeyFrameInterval { get { return 1; } set { } }
        public BitRateTypes BitRateType { get { return BitRateTypes.CBR; } set { } }
        public StreamTypes StreamType { get { return StreamTypes.Main; } }
        public StreamStatuses Status { get { return StreamStatuses.Recording; } }
        public Channel CoupledChannel { get { return null; } }
        /// <summary>
        /// The one property that keeps state: the vendor passed to the constructor.
        /// </summary>
        public int DeviceVendorType { get; private set; }

        /// <summary>
        /// The playback and recording operations below do nothing, and QueryRecordFiles returns
        /// null.
        /// </summary>
        public void AddPlayHandle( IntPtr hWnd )
        {
        }

        public void RemovePlayHandle( IntPtr hWnd )
        {
        }

        public void RealPlayPause( bool pause )
        {
        }

        public void StartRecord( )
        {
        }

        public void StopRecord( )
        {
        }

        public List<FilePlayer> QueryRecordFiles( DateTime timeStart,DateTime timeEnd )
        {
            return null;
        }

        public event EventHandler<StreamStatusChangedEventArgs> StreamStatusChanged
        {
            add
            {
                // Lock-free add: builds a combined delegate from the value read and swaps it in
                // only if the field still holds that value; if another thread changed it
                // meanwhile, CompareExchange returns the newer delegate and the loop retries with
                // it.
                EventHandler<StreamStatusChangedEventArgs> handler = this.StreamStatusChangedHandler;
                EventHandler<StreamStatusChangedEventArgs> comparand;
                do
                {
                    comparand = handler;
                    handler = Interlocked.CompareExchange( ref this.StreamStatusChangedHandler,
                        (EventHandler<StreamStatusChangedEventArgs>)Delegate.Combine( comparand,value ),comparand );
                } while( handler != comparand );
            }
            remove
            {
                // Same compare-and-swap loop as add, using Delegate.Remove on the value last read.
                EventHandler<StreamStatusChangedEventArgs> handler = this.StreamStatusChangedHandler;
                EventHandler<StreamStatusChangedEventArgs> comparand;
                do
                {
                    comparand = handler;
                    handler = Interlocked.CompareExchange( ref this.StreamStatusChangedHandler,
                        (EventHandler<StreamStatusChangedEventArgs>)Delegate.Remove( comparand,value ),comparand );
                } while( handler != comparand );
            }
        }


        public void AbortGettingFrameData( )
        {
        }

        public void RestartGettingFrameData( )
        {
        }
    }
}
