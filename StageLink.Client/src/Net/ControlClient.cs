using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using StageLink.Common.Protocol;

namespace StageLink.Client.Net;

/// <summary>
/// Canal de controle TCP : entrees a faible latence (souris/clavier) + heartbeat.
/// Reconnexion automatique avec backoff exponentiel (1 s plafonne a 10 s), pour
/// gerer les reveils d'ecran et micro-coupures Wi-Fi sans operateur.
/// Tous les evenements sont remontes sur le thread en arriere-plan du canal de
/// reception : l'appelant doit marshaller sur l'UI avec BeginInvoke.
/// </summary>
public sealed class ControlClient : IDisposable
{
    /// <summary>
    /// Serializes every write to the stream and every swap of _client/_stream, so a send never
    /// races a reconnect or a disconnect.
    /// </summary>
    private readonly object _sendLock = new();
    private TcpClient? _client;
    private NetworkStream? _stream;
    private CancellationTokenSource? _cts;
    private string _host = "";
    private int _port;
    private bool _wantConnected;
    /// <summary>
    /// Incremented under _sendLock on each write; it keeps counting across reconnections.
    /// </summary>
    private uint _sequence;
    /// <summary>
    /// Stopwatch ticks of the last ping, read and written with Interlocked because the pong arrives
    /// on the receive thread.
    /// </summary>
    private long _pingSentTimestamp;

    /// Remonte l'etat du lien de controle a l'UI, pour l'overlay de reconnexion.
    public event EventHandler<ConnectionStatusEvent>? StatusChanged;
    public event EventHandler<PairingResult>? PairingResultReceived;
    public event EventHandler<double>? PongReceived;
    public event EventHandler<CursorKind>? CursorShapeReceived;
    public event EventHandler<byte[]>? TextReceived;
    /// Un dialogue d'ouverture custom est actif cote hote,
    /// et la fin de cet etat.
    public event EventHandler? FilePickerCustomActiveReceived;
    public event EventHandler? FilePickerCustomInactiveReceived;
    /// Une selection de fichiers glissee, synchronisee par l'hote.
    public event EventHandler<FileSelectionDragBeginPayload>? FileSelectionDragBeginReceived;
    /// Fin du glisser de la selection cote hote.
    public event EventHandler? FileSelectionDragEndReceived;
    /// Glisser de la selection refuse par l'hote.
    public event EventHandler? FileSelectionDragRejectReceived;
    /// Liste des fichiers presents dans un repertoire partage par l'hote.
    public event EventHandler<FilePullListResponse>? FilePullListResponseReceived;
    /// Suivi de progression d'un import demande par l'utilisateur.
    public event EventHandler<FilePullStatus>? FilePullStatusReceived;

    /// <summary>
    /// Starts the reconnect loop on the ThreadPool and returns at once; Connected or ConnectionLost
    /// is reported later through StatusChanged.
    /// </summary>
    public void Connect(string host, int port)
    {
        _host = host;
        _port = port;
        _wantConnected = true;
        // Each call creates a new source; a previous one is neither cancelled nor disposed here.
        _cts = new CancellationTokenSource();
        _ = Task.Run(() => ConnectLoopAsync(_cts.Token));
    }

    /// <summary>
    /// Clearing _wantConnected before cancelling stops the loop from reporting ConnectionLost or
    /// retrying when the socket it was reading closes.
    /// </summary>
    public void Disconnect()
    {
        _wantConnected = false;
        _cts?.Cancel();
        lock (_sendLock)
        {
            _client?.Dispose();
            _client = null;
            _stream = null;
        }
    }

    /// <summary>
    /// Backoff goes 1, 2, 4, 8, 10, 10... seconds between attempts and drops back to 1 s after each
    /// successful connect.
    /// </summary>
    private async Task ConnectLoopAsync(CancellationToken token)
    {
        var backoff = TimeSpan.FromSeconds(1);
        var maxBackoff = TimeSpan.FromSeconds(10);
        while (_wantConnected && !token.IsCancellationRequested)
        {
            TcpClient? client = null;
            try
            {
                client = new TcpClient();
                await client.ConnectAsync(_host, _port, token).ConfigureAwait(false);
                // Small input messages go out at once instead of waiting to be coalesced by Nagle.
                client.NoDelay = true;
                lock (_sendLock)
                {
                    _client = client;
                    _stream = client.GetStream();
                }
                // Raised on the receive thread, after _stream is set, so sends from the handler
                // already reach the new link.
                StatusChanged?.Invoke(this, new ConnectionStatusEvent(ConnectionStatusKind.Connected));
                backoff = TimeSpan.FromSeconds(1);

                // The loop ends when TryReadMessage returns false, typically when the host closes;
                // that path reports nothing and goes straight to the delay.
                while (!token.IsCancellationRequested
                    && MessageFramer.TryReadMessage(client.GetStream(), out var type, out _, out var payload))
                {
                    if (type == MessageType.PairingResult)
                        PairingResultReceived?.Invoke(this, PairingResult.FromBytes(payload));
                    else if (type == MessageType.Pong)
                    {
                        // Example: with a 10,000,000 Hz frequency, a difference of 235,000 ticks
                        // gives 23.5 ms. With several pings in flight, only the latest send time
                        // is kept.
                        var rttMs = (Stopwatch.GetTimestamp() - Interlocked.Read(ref _pingSentTimestamp)) * 1000.0 / Stopwatch.Frequency;
                        PongReceived?.Invoke(this, rttMs);
                    }
                    else if (type == MessageType.CursorShape && payload.Length >= 1)
                        CursorShapeReceived?.Invoke(this, (CursorKind)payload[0]);
                    else if (type == MessageType.ClipboardTextSync)
                        TextReceived?.Invoke(this, payload);
                    else if (type == MessageType.FilePickerCustomActive)
                        FilePickerCustomActiveReceived?.Invoke(this, EventArgs.Empty);
                    else if (type == MessageType.FilePickerCustomInactive)
                        FilePickerCustomInactiveReceived?.Invoke(this, EventArgs.Empty);
                    else if (type == MessageType.FileSelectionDragBegin)
                        FileSelectionDragBeginReceived?.Invoke(
                            this, FileSelectionDragBeginPayload.FromBytes(payload));
                    else if (type == MessageType.FileSelectionDragEnd)
                        FileSelectionDragEndReceived?.Invoke(this, EventArgs.Empty);
                    else if (type == MessageType.FileSelectionDragReject)
                        FileSelectionDragRejectReceived?.Invoke(this, EventArgs.Empty);
                    else if (type == MessageType.FilePullListResponse)
                    {
                        // A malformed list or status payload is dropped so the link stays up; any
                        // other exception from parsing or a handler ends the connection and
                        // triggers a reconnect.
                        try { FilePullListResponseReceived?.Invoke(this, FilePullListResponse.FromBytes(payload)); }
                        catch (FormatException) { }
                    }
                    else if (type == MessageType.FilePullStatus)
                    {
                        try { FilePullStatusReceived?.Invoke(this, FilePullStatus.FromBytes(payload)); }
                        catch (FormatException) { }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Token cancelled during ConnectAsync or the read: leave without reporting a loss.
                break;
            }
            catch (Exception ex)
            {
                // An error caused by Disconnect closing the socket is not reported as a loss.
                if (_wantConnected)
                    StatusChanged?.Invoke(this, new ConnectionStatusEvent(
                        ConnectionStatusKind.ConnectionLost, ErrorMessage: ex.Message));
            }
            finally
            {
                // The local client is disposed even if ConnectAsync failed before it was
                // published; the fields are cleared only if they still hold it, so a newer
                // connection is never dropped.
                lock (_sendLock)
                {
                    client?.Dispose();
                    if (ReferenceEquals(_client, client))
                    {
                        _client = null;
                        _stream = null;
                    }
                }
            }

            // Checked again so a Disconnect made during the read does not wait for a backoff.
            if (!_wantConnected || token.IsCancellationRequested) break;
            try
            {
                await Task.Delay(backoff, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            // Doubling capped at maxBackoff.
            backoff = TimeSpan.FromSeconds(Math.Min(backoff.TotalSeconds * 2, maxBackoff.TotalSeconds));
        }
    }

    public void SendMouseMove(float normX, float normY)
    {
        Send(MessageType.InputMouseMove, new MouseMoveInput(normX, normY).ToBytes());
    }

    public void SendMouseButton(MouseButtonKind button, bool isDown, float normX, float normY)
    {
        Send(MessageType.InputMouseButton, new MouseButtonInput(normX, normY, button, isDown).ToBytes());
    }

    public void SendMouseWheel(int delta)
    {
        Send(MessageType.InputMouseWheel, new MouseWheelInput(delta).ToBytes());
    }

    public void SendSettingsChange(int fps, int bitrateBps)
    {
        Send(MessageType.SettingsChange, new SettingsChangeInput(fps, bitrateBps).ToBytes());
    }

    public void SendKey(int virtualKeyCode, bool isDown)
    {
        Send(MessageType.InputKey, new KeyInput(virtualKeyCode, isDown).ToBytes());
    }

    /// Texte Unicode envoye tel quel, sans passer par des touches virtuelles.
    public void SendText(string text)
    {
        Send(MessageType.InputText, new TextInput(text).ToBytes());
    }

    public void SendPairingHello(Guid deviceId, byte[] key, string deviceName)
    {
        Send(MessageType.PairingHello, new PairingHello(deviceId, key, deviceName).ToBytes());
    }

    public void SendPairingCodeSubmit(Guid deviceId, string code)
    {
        Send(MessageType.PairingCodeSubmit, new PairingCodeSubmit(deviceId, code).ToBytes());
    }

    /// Synchronisation texte dans le sens client (poste) -> hote. Contenu brut en octets.
    public void SendTextSync(byte[] textBytes)
    {
        Send(MessageType.ClipboardTextSync, textBytes);
    }

    /// Demande la liste des fichiers du repertoire distant identifie par le jeton donne.
    public void SendFilePullListRequest(string dirToken)
    {
        Send(MessageType.FilePullListRequest, new FilePullListRequest(dirToken).ToBytes());
    }

    /// Demande a l'hote d'importer les fichiers designes par les jetons donnes.
    public void SendFilePullRequest(IReadOnlyList<string> tokens)
    {
        Send(MessageType.FilePullRequest, new FilePullRequest(tokens).ToBytes());
    }

    public void SendPing()
    {
        // Timestamp en tick natif (incremente de Stopwatch.Frequency par
        // seconde), relu a la reception du Pong pour calculer la latence.
        Interlocked.Exchange(ref _pingSentTimestamp, Stopwatch.GetTimestamp());
        Send(MessageType.Ping, Array.Empty<byte>());
    }

    /// <summary>
    /// Silently drops the message when no link is up; callers receive no error.
    /// </summary>
    private void Send(MessageType type, byte[] payload)
    {
        lock (_sendLock)
        {
            if (_stream is null) return;
            try
            {
                MessageFramer.WriteMessage(_stream, type, _sequence++, payload);
            }
            catch
            {
                _client?.Dispose();
                _client = null;
                _stream = null;
            }
        }
    }

    /// <summary>
    /// Unlike Disconnect, this disposes _client outside _sendLock and does not clear _stream.
    /// </summary>
    public void Dispose()
    {
        _wantConnected = false;
        _cts?.Cancel();
        _cts?.Dispose();
        _client?.Dispose();
    }
}
