using System.Net;
using System.Net.Sockets;
using StageLink.Common.Protocol;
using StageLink.Server.Security;

namespace StageLink.Server.Net;

/// <summary>
/// Single-client TCP server that pushes encoded H.264 access units to the
/// Android client over its own dedicated channel (see <see cref="ControlServer"/>
/// for why this is kept separate from the mouse/keyboard channel). The
/// connection is authenticated (a shared pairing key) before any video data is
/// sent.
///
/// One connection at a time: a newly authorized connection simply replaces the
/// previous one, so a client that dropped and reconnected doesn't leave a stale
/// stream behind. The client's connection object is only ever swapped under
/// <see cref="_sendLock"/>, which also guards <see cref="SendFrame"/>, keeping
/// the swap and the write mutually exclusive.
/// </summary>
public sealed class VideoServer : IDisposable
{
    private readonly TcpListener _listener;
    private readonly PairingManager _pairing;

    /// <summary>The currently active (authent. and live) client, or null if none. Guarded by <see cref="_sendLock"/>.</summary>
    private TcpClient? _client;
    private NetworkStream? _stream;

    /// <summary>Set only once the client has passed authentication. Guarded by <see cref="_sendLock"/>.</summary>
    private Guid? _authorizedDeviceId;

    /// <summary>Sequence number assigned to the next frame. Guarded by <see cref="_sendLock"/>.</summary>
    private uint _sequence;

    private bool _stopped;

    private readonly object _sendLock = new();

    public VideoServer(int port, PairingManager pairing)
    {
        _listener = new TcpListener(IPAddress.Any, port);
        _pairing = pairing;
    }

    /// <summary>Raised from a background thread when an authenticated client connects.</summary>
    public event EventHandler<string>? ClientConnected;

    public event EventHandler? ClientDisconnected;

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(AcceptLoopAsync);
    }

    private async Task AcceptLoopAsync()
    {
        while (!_stopped)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync().ConfigureAwait(false);
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch
            {
                continue;
            }

            client.NoDelay = true;
            SocketKeepAlive.Apply(client);
            // Lets a burst of several frames' worth of packets (WiFi/ACK delay) drain without
            // the kernel stalling.
            client.Client.SendBufferSize = _sendBufferSize;
            _ = Task.Run(() => AuthenticateAndAdopt(client));
        }
    }

    /// <summary>
    /// Runs the authentication handshake off the accept loop so one slow or
    /// hostile connection can't stall accepting the next client.
    /// </summary>
    private void AuthenticateAndAdopt(TcpClient client)
    {
        var endPoint = client.Client.RemoteEndPoint?.ToString() ?? "?";
        try
        {
            var stream = client.GetStream();

            if (!MessageFramer.TryReadMessage(stream, out var type, out _, out var payload)
                || type != MessageType.VideoAuth)
            {
                // Any first message other than a valid VideoAuth closes the socket without a
                // reply.
                client.Dispose();
                return;
            }

            var auth = VideoAuth.FromBytes(payload);
            if (!_pairing.IsAuthorized(auth.DeviceId, auth.Key))
            {
                client.Dispose();
                return;
            }

            lock (_sendLock)
            {
                // The previous client is disposed under the same lock that SendFrame holds, so no
                // frame is written to a closed stream; its receive loop then ends, and
                // HandleDisconnect ignores it because it is no longer current.
                _client?.Dispose();
                _client = client;
                _stream = stream;
                _authorizedDeviceId = auth.DeviceId;
            }

            ClientConnected?.Invoke(this, endPoint);
            _ = Task.Run(() => ReceiveLoop(client, stream));
        }
        catch
        {
            client.Dispose();
        }
    }

    /// <summary>
    /// Blocks on reads purely to detect disconnection. The Android client
    /// sends nothing on this channel after the auth message, so any blocking
    /// return here (EOF, reset, I/O error) means the connection is over.
    /// </summary>
    private void ReceiveLoop(TcpClient client, NetworkStream stream)
    {
        var buffer = new byte[64];
        try
        {
            int read;
            do
            {
                try
                {
                    // Any data the peer sends is read and discarded; only EOF or an error ends the
                    // loop.
                    read = stream.Read(buffer, 0, buffer.Length);
                }
                catch
                {
                    return;
                }
            } while (read != 0);
        }
        finally
        {
            HandleDisconnect(client);
        }
    }

    /// <summary>
    /// Clears the slot and raises <see cref="ClientDisconnected"/> only if
    /// <paramref name="client"/> is still the active connection — a stale loop
    /// from a superseded connection must not tear down (or announce the loss of)
    /// a newer, still-healthy one.
    /// </summary>
    private void HandleDisconnect(TcpClient client)
    {
        var wasCurrent = false;
        lock (_sendLock)
        {
            // Checks identity rather than a null slot, so a superseded connection's teardown
            // cannot clear the current one.
            if (!ReferenceEquals(_client, client))
            {
                return;
            }

            // On Linux only a shutdown wakes a read blocked on the socket and ends the connection.
            try { _client?.Client.Shutdown(SocketShutdown.Both); } catch { }
            _client?.Dispose();
            _client = null;
            _stream = null;
            _authorizedDeviceId = null;
            wasCurrent = true;
        }

        if (wasCurrent)
        {
            // Raised outside the lock so handlers can call back into this server without
            // deadlocking.
            ClientDisconnected?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Send buffer size applied to each accepted client. <see cref="SetSendBufferSize"/>
    /// updates it, and the active connection, with a floor of 64 KB.
    /// </summary>
    private int _sendBufferSize = 2_072_576;

    public void SetSendBufferSize(int bytes)
    {
        lock (_sendLock)
        {
            // Values below 64 KB, zero and negatives all become 65536.
            _sendBufferSize = Math.Max(64 * 1024, bytes);
            if (_client is not null)
            {
                try
                {
                    _client.Client.SendBufferSize = _sendBufferSize;
                }
                catch
                {
                    // Ignore — never block post-connection setup over this.
                }
            }
        }
    }

    /// <summary>Force-disconnects the currently active client if it belongs to the given device.</summary>
    public void DisconnectDevice(Guid deviceId)
    {
        TcpClient? targetClient;
        lock (_sendLock)
        {
            // The VideoServer only has a single _authorizedDeviceId (single-client stream) — only disconnect
            // if this device is the one currently connected.
            if (_authorizedDeviceId != deviceId)
            {
                return;
            }

            targetClient = _client;
        }

        if (targetClient is not null)
        {
            HandleDisconnect(targetClient);
        }
    }

    /// <summary>
    /// Disconnects whichever client is currently connected, if any — used when
    /// the application is closing while serving. A no-op if nobody is
    /// connected.
    /// </summary>
    public void DisconnectCurrentClient()
    {
        TcpClient? current;
        lock (_sendLock)
        {
            current = _client;
        }

        if (current is not null)
        {
            HandleDisconnect(current);
        }
    }

    /// <summary>
    /// Frames and writes one access unit. Returns the sequence number assigned to
    /// it, so the caller can correlate this message with the client's receipt —
    /// or null if there is currently no connected client or the write failed. A
    /// write failure clears the dead connection and raises
    /// <see cref="ClientDisconnected"/>.
    /// </summary>
    public uint? SendFrame(MessageType type, byte[] payload)
    {
        TcpClient? doomed = null;
        uint? assigned = null;
        lock (_sendLock)
        {
            if (_stream is null)
            {
                return null;
            }

            try
            {
                // Incremented before the write, so a failed write still uses up its number; uint
                // wraps to 0 after 4294967295.
                var sequenceNumber = _sequence++;

                MessageFramer.WriteMessage(_stream, type, sequenceNumber, payload);
                assigned = sequenceNumber;
            }
            catch
            {
                // Teardown is deferred until the lock is released, because HandleDisconnect takes
                // the same lock again and raises the event.
                doomed = _client;
            }
        }

        if (doomed is not null)
        {
            HandleDisconnect(doomed);
        }

        return assigned;
    }

    public void Dispose()
    {
        _stopped = true;
        _listener.Stop();
        lock (_sendLock)
        {
            // Clears the slot without raising ClientDisconnected; the receive loop's
            // HandleDisconnect then finds another client or none and does nothing.
            _client?.Dispose();
            _client = null;
            _stream = null;
        }
    }
}
