using System.Net.Sockets;
using StageLink.Common.Protocol;

namespace StageLink.Client.Net;

/// <summary>
/// Canal vidéo : connexion TCP dédiée, authentifiée par <see cref="VideoAuth"/>, avec
/// reconnexion automatique (1 s doublé jusqu'à 10 s, comme <see cref="AudioClient"/>).
/// Les messages reçus (format, images, horodatages) sont relayés par MessageReceived et
/// l'état du lien par StatusChanged, tous deux sur le thread de réception.
/// </summary>
public sealed class VideoClient : IDisposable
{
    public event EventHandler<ConnectionStatusEvent>? StatusChanged;
    public event EventHandler<ReceivedMessageInfo>? MessageReceived;

    private CancellationTokenSource? _cts;
    private string _host = string.Empty;
    private int _port;
    private Guid _deviceId;
    private byte[] _key = Array.Empty<byte>();
    private bool _wantConnected;
    private TcpClient? _client;
    private readonly object _clientLock = new();

    public void Connect(string host, int port, Guid deviceId, byte[] key)
    {
        _host = host;
        _port = port;
        _deviceId = deviceId;
        _key = key;
        _wantConnected = true;
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        _ = Task.Run(() => ConnectLoopAsync(token));
    }

    public void Disconnect()
    {
        var wasConnecting = _wantConnected;
        _wantConnected = false;
        _cts?.Cancel();
        lock (_clientLock)
        {
            // Disposing the socket unblocks the synchronous read of the receive loop.
            _client?.Dispose();
            _client = null;
        }
        if (wasConnecting)
            StatusChanged?.Invoke(this, new ConnectionStatusEvent(ConnectionStatusKind.UserDisconnected));
    }

    private async Task ConnectLoopAsync(CancellationToken token)
    {
        var delay = TimeSpan.FromSeconds(1);
        var maxDelay = TimeSpan.FromSeconds(10);

        while (_wantConnected && !token.IsCancellationRequested)
        {
            TcpClient? client = null;
            ConnectionStatusEvent? ended = null;
            try
            {
                client = new TcpClient();
                lock (_clientLock)
                {
                    _client = client;
                }
                StatusChanged?.Invoke(this, new ConnectionStatusEvent(ConnectionStatusKind.Connecting, _host, _port));
                await client.ConnectAsync(_host, _port, token).ConfigureAwait(false);
                client.NoDelay = true;
                client.Client.ReceiveBufferSize = 1 << 20;

                var stream = client.GetStream();
                MessageFramer.WriteMessage(stream, MessageType.VideoAuth, 0, new VideoAuth(_deviceId, _key).ToBytes());
                StatusChanged?.Invoke(this, new ConnectionStatusEvent(ConnectionStatusKind.Connected, _host, _port));
                delay = TimeSpan.FromSeconds(1);

                // A read that ends without an error means the server closed the stream, for example
                // after refusing the key or revoking the device.
                while (!token.IsCancellationRequested
                    && MessageFramer.TryReadMessage(stream, out var type, out var sequence, out var payload))
                {
                    MessageReceived?.Invoke(this, new ReceivedMessageInfo(type, sequence, payload, DateTime.UtcNow));
                }
                ended = new ConnectionStatusEvent(ConnectionStatusKind.ClosedByServer, _host, _port, RetrySeconds: delay.TotalSeconds);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                ended = new ConnectionStatusEvent(ConnectionStatusKind.ConnectionLost, _host, _port, ex.Message, delay.TotalSeconds);
            }
            finally
            {
                lock (_clientLock)
                {
                    if (ReferenceEquals(_client, client)) _client = null;
                }
                client?.Dispose();
            }

            // A Disconnect during the read is not reported as a loss.
            if (!_wantConnected || token.IsCancellationRequested) break;
            StatusChanged?.Invoke(this, ended!);
            try
            {
                await Task.Delay(delay, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            delay = TimeSpan.FromSeconds(Math.Min(delay.TotalSeconds * 2, maxDelay.TotalSeconds));
        }
    }

    public void Dispose()
    {
        _wantConnected = false;
        _cts?.Cancel();
        lock (_clientLock)
        {
            _client?.Dispose();
            _client = null;
        }
    }
}
