/*
 * Replaces the client's TCP socket with a WebSocket to the platform gateway. Connect opens the
 * socket through a custom TCP connect callback, sends two fixed messages and starts ReceiveAsync
 * in the background. Send encrypts each outgoing buffer as a kind-0 frame, and the receive loop
 * decrypts kind-1 frames into a circular buffer that Read drains. Connect and send failures,
 * server closes, Disconnect and Dispose all go through End, which runs once and posts the
 * disconnect or error callback to the session's event queue.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using ClassicUO.Utility.Logging;

// ConnectionManager socket replacement that carries game traffic in encrypted WebSocket frames.
namespace ClassicUO.Network.Socket
{
    internal sealed class PlatformSocketWrapper : SocketWrapper
    {
        private readonly ClientWebSocket _socket = new();
        private readonly PlatformSession _session;
        /// <summary>
        /// Serializes Send calls, because a WebSocket allows only one send in progress at a time.
        /// </summary>
        private readonly SemaphoreSlim _sendLock = new(1, 1);
        private readonly CancellationTokenSource _cancel = new();
        /// <summary>
        /// Shared by the receive loop and Read; each access locks on this object.
        /// </summary>
        private readonly CircularBuffer _incoming = new(4096);
        private System.Net.Sockets.Socket? _tcp;
        private HttpMessageInvoker? _http;
        private int _ended;
        private readonly bool _gamePhase;

        internal PlatformSocketWrapper(PlatformSession session)
        {
            _session = session;
            // Each connection after the session's first counts as game phase, which changes how
            // End reports a clean close.
            _gamePhase = session.RegisterConnection() > 1;
        }
        public override bool IsConnected => _socket.State == WebSocketState.Open;
        public override EndPoint? LocalEndPoint => _tcp?.LocalEndPoint;

        public override void Connect(Uri uri)
        {
            try
            {
                ConnectAsync(uri).GetAwaiter().GetResult();
                InvokeOnConnected();
            }
            catch (Exception exception) when (exception is HttpRequestException or WebSocketException or OperationCanceledException or SocketException)
            {
                Log.Error("Platform gateway connection failed. Return to the launcher and sign in again.");
                End(SocketError.ConnectionRefused);
            }
        }

        private async Task ConnectAsync(Uri uri)
        {
            if (uri != _session.TransportUri)
            {
                throw new InvalidOperationException("Platform gateway mismatch.");
            }

            _socket.Options.SetRequestHeader("Origin", _session.Origin.GetLeftPart(UriPartial.Authority));
            _socket.Options.SetRequestHeader("Cookie", _session.CookieHeader);
            _socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
            // The connect callback keeps the raw TCP socket so that LocalEndPoint can report it.
            _http = new HttpMessageInvoker(new SocketsHttpHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false,
                ConnectCallback = async (context, cancel) =>
                {
                    _tcp = new System.Net.Sockets.Socket(SocketType.Stream, ProtocolType.Tcp)
                    {NoDelay = true};
                    await _tcp.ConnectAsync(context.DnsEndPoint, cancel);

                    return new NetworkStream(_tcp, true);
                }
            });

            using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(_cancel.Token);
            // The 15-second limit covers the connect and both initial sends; cancelling _cancel
            // also aborts them.
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            await _socket.ConnectAsync(uri, _http, timeout.Token);
            await _socket.SendAsync(new ArraySegment<byte>(new byte[262]), WebSocketMessageType.Binary, true, timeout.Token);
            await _socket.SendAsync(new ArraySegment<byte>(PlatformFrame.Encode(4, new byte[2048], _session.TransportKey)), WebSocketMessageType.Binary, true, timeout.Token);
            // Not awaited: the loop runs for the life of the connection and ends it itself.
            _ = ReceiveAsync();
        }

        public override void Send(byte[] buffer, int offset, int count)
        {
            // Sends made after the socket leaves the Open state are dropped silently.
            if (!IsConnected)
            {
                return;
            }

            // Records whether Wait succeeded, so Release runs only when the lock was actually
            // taken; a cancelled Wait must not release it.
            bool locked = false;

            try
            {
                _sendLock.Wait(_cancel.Token);
                locked = true;
                byte[] frame = PlatformFrame.Encode(0, buffer.AsSpan(offset, count), _session.TransportKey);
                // Blocks until the frame is handed to the socket, and the lock stays held for the
                // whole send.
                _socket.SendAsync(new ArraySegment<byte>(frame), WebSocketMessageType.Binary, true, _cancel.Token).GetAwaiter().GetResult();
            }
            catch (Exception exception) when (exception is WebSocketException or OperationCanceledException)
            {
                End(SocketError.ConnectionReset);
            }
            finally
            {
                if (locked)
                {
                    _sendLock.Release();
                }
            }
        }

        private async Task ReceiveAsync()
        {
            byte[] buffer = new byte[65_536];

            try
            {
                while (IsConnected && !_cancel.IsCancellationRequested)
                {
                    using MemoryStream message = new();
                    WebSocketReceiveResult result;
                    // Reassembles a fragmented message and rejects non-binary data or a total over
                    // 1 MiB.
                    do
                    {
                        result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), _cancel.Token);

                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            // A close from the server leaves through the finally block, which ends
                            // the connection as a clean disconnect.
                            return;
                        }

                        if (result.MessageType != WebSocketMessageType.Binary || message.Length + result.Count > 1_048_576)
                        {
                            throw new InvalidDataException("Invalid platform message.");
                        }

                        message.Write(buffer, 0, result.Count);
                    } while (!result.EndOfMessage);

                    byte[] payload = PlatformFrame.Decode(message.ToArray(), _session.TransportKey, out uint kind);

                    // Only kind-1 frames are accepted from the gateway.
                    if (kind != 1)
                    {
                        throw new InvalidDataException("Unexpected platform frame.");
                    }

                    lock (_incoming)
                    {
                        // Caps unread data at 2 MiB; if Read stops draining the buffer, the
                        // connection is ended rather than growing memory.
                        if (_incoming.Length + payload.Length > 2_097_152)
                        {
                            throw new InvalidDataException("Platform receive buffer is full.");
                        }

                        _incoming.Enqueue(payload);
                    }
                }
            }
            catch (Exception exception) when (exception is OperationCanceledException or WebSocketException or IOException or ObjectDisposedException)
            {
                if (!_cancel.IsCancellationRequested)
                {
                    Log.Warn("Platform game connection ended.");
                }
            }
            finally
            {
                // Runs on every way out of the loop, so the connection is always ended here with a
                // clean-close status.
                End(SocketError.Success);
            }
        }

        public override int Read(byte[] buffer)
        {
            lock (_incoming)
            {
                return _incoming.Dequeue(buffer, 0, buffer.Length);
            }
        }

        private void End(SocketError error, bool intentional = false)
        {
            // Only the first caller goes on; later calls from Send, the receive loop, Disconnect
            // or Dispose return at once.
            if (Interlocked.Exchange(ref _ended, 1) != 0)
            {
                return;
            }

            _cancel.Cancel();
            _socket.Abort();
            PlatformStartupProbe.Disconnected();
            // Callbacks are queued instead of raised here, because End can run on the receive
            // task's thread; they run when the session processes its events.
            _session.Post(() =>
            {
                // ConnectionEnded is set only for unplanned ends that are errors or happen on a
                // game-phase socket. For example, a first connection that closes cleanly is not
                // marked, but a dropped game connection or a refused connect is; Disconnect and
                // Dispose never mark it.
                if (!intentional && (_gamePhase || error != SocketError.Success))
                {
                    _session.MarkEnded();
                }

                if (error == SocketError.Success)
                {
                    InvokeOnDisconnected();
                }
                else
                {
                    InvokeOnError(error);
                }
            });
        }

        public override void Disconnect()
        {
            End(SocketError.Success, true);
        }

        public override void Dispose()
        {
            End(SocketError.Success, true);
            _socket.Dispose();
            _http?.Dispose();
        }
    }
}
