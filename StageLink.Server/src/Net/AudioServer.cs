using System.Net;
using System.Net.Sockets;
using StageLink.Common.Protocol;
using StageLink.Server.Security;

namespace StageLink.Server.Net;

/// <summary>
/// Canal audio : un seul client, authentifie par <see cref="AudioAuth"/> (cle d'appairage) avant
/// tout envoi ; une nouvelle connexion autorisee remplace la precedente, comme pour
/// <see cref="VideoServer"/>.
/// </summary>
public sealed class AudioServer : IDisposable
{
    private readonly TcpListener _listener;
    private readonly PairingManager _pairing;
    private readonly object _lock = new();
    private TcpClient? _client;
    private Guid? _deviceId;
    private volatile bool _stopped;

    public event EventHandler<string>? ClientConnected;
    public event EventHandler? ClientDisconnected;

    public AudioServer(int port, PairingManager pairing)
    {
        _listener = new TcpListener(IPAddress.Any, port);
        _pairing = pairing;
    }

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
            catch
            {
                if (_stopped) return;
                continue;
            }
            client.NoDelay = true;
            SocketKeepAlive.Apply(client);
            _ = Task.Run(() => Adopt(client));
        }
    }

    private void Adopt(TcpClient client)
    {
        try
        {
            var stream = client.GetStream();
            if (!MessageFramer.TryReadMessage(stream, out var type, out _, out var payload) || type != MessageType.AudioAuth)
            {
                client.Dispose();
                return;
            }
            var auth = AudioAuth.FromBytes(payload);
            if (!_pairing.IsAuthorized(auth.DeviceId, auth.Key))
            {
                client.Dispose();
                return;
            }
            lock (_lock)
            {
                _client?.Dispose();
                _client = client;
                _deviceId = auth.DeviceId;
            }
            ClientConnected?.Invoke(this, client.Client.RemoteEndPoint?.ToString() ?? "?");
            // The client sends nothing after its auth: a read returning means the connection ended.
            try { while (stream.Read(new byte[64], 0, 64) > 0) { } } catch { }
            Drop(client);
        }
        catch
        {
            client.Dispose();
        }
    }

    /// <summary>Closes the client if it is still the current one and announces it once.</summary>
    private void Drop(TcpClient client)
    {
        lock (_lock)
        {
            if (!ReferenceEquals(_client, client)) return;
            _client = null;
            _deviceId = null;
        }
        // On Linux only a shutdown wakes a read blocked on the socket and ends the connection.
        try { client.Client.Shutdown(SocketShutdown.Both); } catch { }
        client.Dispose();
        ClientDisconnected?.Invoke(this, EventArgs.Empty);
    }

    public void SendFrame(MessageType type, byte[] payload)
    {
        TcpClient? failed = null;
        lock (_lock)
        {
            if (_client is null) return;
            try { MessageFramer.WriteMessage(_client.GetStream(), type, 0, payload); }
            catch { failed = _client; }
        }
        if (failed is not null) Drop(failed);
    }

    public void DisconnectDevice(Guid deviceId)
    {
        TcpClient? client;
        lock (_lock) client = _deviceId == deviceId ? _client : null;
        if (client is not null) Drop(client);
    }

    public void Dispose()
    {
        _stopped = true;
        _listener.Stop();
        lock (_lock)
        {
            _client?.Dispose();
            _client = null;
        }
    }
}
