using System.Net.Sockets;
using StageLink.Common.Protocol;
using StageLink.Server.Security;

namespace StageLink.Server.Net;

/// <summary>
/// Suit le presse-papiers de ce poste (toutes les 500 ms, sur le thread de la fenetre) et
/// l'envoie aux postes de controle connectes : le texte par le canal de controle (sauf celui
/// qui vient d'en arriver, signale par <see cref="NoteRemoteText"/>), les fichiers et dossiers
/// copies un par un vers leur <c>FilePullListener</c>, authentifies par la cle d'appairage.
/// Seuls les changements survenus apres Start sont envoyes.
/// </summary>
public sealed class ClipboardPushSender : IDisposable
{
    private const int ConnectTimeoutMs = 5000;
    private const int ReplyTimeoutMs = 30_000;

    /// <summary>Files received from the Control land here (FileTransferServer); pasting them must not send them back.</summary>
    private static readonly string ReceivedFilesRoot = Path.Combine(Path.GetTempPath(), "StageLink-colle");

    private readonly ControlServer _controlServer;
    private readonly PairingStore _store;
    private readonly int _port;
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 500 };
    private readonly object _queueLock = new();
    private readonly Queue<(string Path, string Name, int BatchRemaining)> _queue = new();
    private readonly SemaphoreSlim _queued = new(0);
    private readonly CancellationTokenSource _stop = new();
    private bool _seenOnce;
    private string? _lastText;
    private string[]? _lastFiles;
    private volatile string? _remoteText;

    public event EventHandler<string>? FilePushing;
    public event EventHandler<string>? FilePushed;
    public event EventHandler<string>? FilePushFailed;

    public ClipboardPushSender(ControlServer controlServer, PairingStore store, int port)
    {
        _controlServer = controlServer;
        _store = store;
        _port = port;
        _timer.Tick += (_, _) => CheckClipboard();
    }

    /// <summary>Files waiting to be pushed (the one being pushed not included).</summary>
    public int QueueCount { get { lock (_queueLock) return _queue.Count; } }

    /// <summary>Text that came from the Control: seeing it next on the clipboard sends nothing back.</summary>
    public void NoteRemoteText(string text) => _remoteText = text;

    public void Start()
    {
        _timer.Start();
        _ = Task.Run(PushLoopAsync);
    }

    private void CheckClipboard()
    {
        try
        {
            if (Clipboard.ContainsFileDropList())
            {
                var files = Clipboard.GetFileDropList().Cast<string>().ToArray();
                _lastText = null;
                if (_lastFiles is not null && files.SequenceEqual(_lastFiles)) return;
                _lastFiles = files;
                if (_seenOnce) Enqueue(files);
            }
            else if (Clipboard.ContainsText())
            {
                var text = Clipboard.GetText();
                _lastFiles = null;
                if (text == _lastText) return;
                _lastText = text;
                // The text the Control just sent comes back here once: it is swallowed, not echoed.
                if (text == _remoteText) _remoteText = null;
                else if (_seenOnce) _ = Task.Run(() => SendText(text));
            }
        }
        catch
        {
            // The clipboard is busy (another program holds it): try again on the next tick.
        }
        finally
        {
            _seenOnce = true;
        }
    }

    private void SendText(string text)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(text);
        foreach (var (deviceId, _) in _controlServer.GetActiveDevices())
        {
            _controlServer.SendTextToDevice(deviceId, bytes);
        }
    }

    /// <summary>Queues every file, folders walked recursively and named by their path from the copied item.</summary>
    private void Enqueue(string[] items)
    {
        var files = new List<(string Path, string Name)>();
        foreach (var item in items)
        {
            if (Path.GetFullPath(item).StartsWith(ReceivedFilesRoot, StringComparison.OrdinalIgnoreCase)) continue;
            if (File.Exists(item))
            {
                files.Add((item, Path.GetFileName(item)));
            }
            else if (Directory.Exists(item))
            {
                var parent = Path.GetDirectoryName(Path.GetFullPath(item).TrimEnd(Path.DirectorySeparatorChar)) ?? "";
                foreach (var file in Directory.GetFiles(item, "*", SearchOption.AllDirectories))
                {
                    files.Add((file, Path.GetFullPath(file).Substring(parent.Length).TrimStart(Path.DirectorySeparatorChar).Replace('\\', '/')));
                }
            }
        }
        lock (_queueLock)
        {
            for (var i = 0; i < files.Count; i++) _queue.Enqueue((files[i].Path, files[i].Name, files.Count - 1 - i));
        }
        if (files.Count > 0) _queued.Release(files.Count);
    }

    private async Task PushLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            try { await _queued.WaitAsync(_stop.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }

            (string Path, string Name, int BatchRemaining) item;
            lock (_queueLock)
            {
                if (_queue.Count == 0) continue;
                item = _queue.Dequeue();
            }
            FilePushing?.Invoke(this, item.Name);
            try
            {
                var targets = _controlServer.GetActiveDevices().Where(d => d.remoteIp is not null).ToList();
                if (targets.Count == 0) throw new InvalidOperationException("Aucun poste de controle connecte.");
                foreach (var (deviceId, remoteIp) in targets) Push(deviceId, remoteIp!, item.Path, item.Name, item.BatchRemaining);
                FilePushed?.Invoke(this, item.Name);
            }
            catch (Exception ex)
            {
                FilePushFailed?.Invoke(this, $"{item.Name} : {ex.Message}");
            }
        }
    }

    /// <summary>One connection a file: auth, offer, the bytes, then the Control's result.</summary>
    private void Push(Guid deviceId, System.Net.IPAddress address, string path, string name, int batchRemaining)
    {
        if (!_store.TryGetKey(deviceId, out var key)) throw new InvalidOperationException("Appareil non appaire.");
        using var client = new TcpClient(address.AddressFamily);
        if (!client.ConnectAsync(address, _port).Wait(ConnectTimeoutMs)) throw new TimeoutException($"Pas de reponse de {address}:{_port}.");
        client.ReceiveTimeout = ReplyTimeoutMs;
        var stream = client.GetStream();
        MessageFramer.WriteMessage(stream, MessageType.FileTransferAuth, 0, new FileTransferAuth(deviceId, key).ToBytes());
        using (var file = File.OpenRead(path))
        {
            MessageFramer.WriteMessage(stream, MessageType.FileTransferOffer, 0, new FileTransferOffer(name, file.Length, batchRemaining).ToBytes());
            file.CopyTo(stream, 256 * 1024);
        }
        if (!MessageFramer.TryReadMessage(stream, out var type, out _, out var payload) || type != MessageType.FileTransferResult)
            throw new IOException("Le poste de controle a coupe la connexion.");
        var result = FileTransferResult.FromBytes(payload);
        if (!result.Accepted) throw new IOException(result.Message);
    }

    public void Dispose()
    {
        _timer.Dispose();
        _stop.Cancel();
    }
}
