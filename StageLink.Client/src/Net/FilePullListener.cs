using System.Net;
using System.Net.Sockets;
using StageLink.Client.Diagnostics;
using StageLink.Common.Protocol;

namespace StageLink.Client.Net;

/// <summary>
/// Ecoute TCP passive du poste client pour recevoir des fichiers envoyes par l'hote :
/// pour chaque connexion entrante, authentifie l'hote (identifiant et cle d'appairage,
/// voir <see cref="FileTransferAuth"/>), recoit les octets dans
/// <c>Path.GetTempPath()\StageLink-recu</c> (purge opportuniste des repertoires de plus
/// d'une heure) sous forme CreateNew (jamais d'ecrasement), puis signale le resultat.
/// Les fichiers d'un meme lot (<see cref="FileTransferOffer.BatchRemaining"/> &gt; 0)
/// partagent le meme repertoire de lot.
/// </summary>
internal sealed class FilePullListener : IDisposable
{
    /// <summary>
    /// 2 GiB, matching the "plus de 2 Go" message sent on refusal.
    /// </summary>
    private const long MaxFileSizeBytes = 2_147_483_648L;
    /// <summary>
    /// 256 KiB, the same chunk size the sender uses.
    /// </summary>
    private const int BufferSize = 262144;
    /// <summary>
    /// 30 s, as on the Host's receiver: a peer that stops sending without closing ends the transfer.
    /// </summary>
    private const int ReceiveTimeoutMs = 30_000;
    private const string TooLargeMessage = "Fichier trop volumineux (plus de 2 Go).";
    private readonly object _lifecycleLock = new();
    private readonly TcpListener _listener;
    private readonly Guid _deviceId;
    private readonly byte[] _key;
    /// <summary>
    /// Connections being handled, closed by Dispose to cut off transfers in progress.
    /// </summary>
    private readonly List<TcpClient> _activeClients = new();
    private bool _started;
    private bool _stopped;
    private bool _disposed;

    /// Declenche avec le chemin du fichier recu, le chemin de son element de premier
    /// niveau (celui que le presse-papiers recoit) et le compte restant du lot, sur un
    /// thread en arriere-plan (pas l'UI). En cas d'echec, la raison accompagne le nom, et
    /// le compte transmis par l'emetteur est reporte tel quel.
    public event EventHandler<(string Path, string ClipboardPath, int BatchRemaining)>? FileReceived;
    public event EventHandler<(string FileName, string Message, int BatchRemaining)>? FileReceiveFailed;

    public FilePullListener(int port, Guid deviceId, byte[] key)
    {
        // Listens on every interface; each connection must prove it knows the pairing id and key.
        _listener = new TcpListener(IPAddress.Any, port);
        _deviceId = deviceId;
        _key = key;
    }

    public void Start()
    {
        lock (_lifecycleLock)
        {
            // Only one start per instance, even after a stop; a disposed listener never restarts.
            if (_started || _disposed) return;
            _started = true;
            _stopped = false;
        }
        _listener.Start();
        StartupLog.Mark($"filePull: ecoute demarree sur le port {((IPEndPoint)_listener.LocalEndpoint).Port}");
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
                // Stop in Dispose makes the pending accept throw, which ends the loop.
                break;
            }
            catch (Exception ex)
            {
                // Ne meurt jamais sans trace.
                StartupLog.Mark("filePull: exception dans la boucle d'acceptation - " + ex.Message);
                // Other accept errors are logged and the loop keeps listening.
                continue;
            }
            lock (_lifecycleLock)
            {
                if (_disposed)
                {
                    // Dispose entre AcceptTcpClientAsync et ici : ne pas enregistrer ni
                    // traiter ce client.
                    try { client.Close(); } catch { }
                    break;
                }
                // Registered under the lock so Dispose cannot miss a client it would have to
                // close.
                _activeClients.Add(client);
            }
            StartupLog.Mark($"filePull: connexion acceptee depuis {client.Client.RemoteEndPoint}");
            Console.WriteLine($"[StageLinkPicker] FilePullListener: connexion entrante depuis {client.Client.RemoteEndPoint}");
            client.NoDelay = true;
            client.ReceiveTimeout = ReceiveTimeoutMs;
            // Each transfer runs on its own task, so one slow sender does not block the next
            // accept.
            _ = Task.Run(() => HandleTransfer(client));
        }
    }

    /// <summary>
    /// Order is fixed: auth, then offer, then raw bytes, then one FileTransferResult. Any failure
    /// before the offer closes the socket without a reply.
    /// </summary>
    private void HandleTransfer(TcpClient client)
    {
        // The finally block removes the client from _activeClients before this using disposes it.
        using var ownedClient = client;
        string? offerName = null;
        // Kept outside try so the outer catch can still report the failure with the batch count.
        int offerBatchRemaining = 0;
        try
        {
            var stream = client.GetStream();

            if (!MessageFramer.TryReadMessage(stream, out var authType, out _, out var authPayload)
                || authType != MessageType.FileTransferAuth)
            {
                StartupLog.Mark("filePull: ECHEC - message d'authentification absent/invalide");
                return;
            }
            var auth = FileTransferAuth.FromBytes(authPayload);
            if (auth.DeviceId != _deviceId || !auth.Key.AsSpan().SequenceEqual(_key))
            {
                StartupLog.Mark($"filePull: ECHEC - authentification refusee (deviceId recu {auth.DeviceId}, attendu {_deviceId})");
                return;
            }

            if (!MessageFramer.TryReadMessage(stream, out var offerType, out _, out var offerPayload)
                || offerType != MessageType.FileTransferOffer)
            {
                StartupLog.Mark("filePull: ECHEC - annonce de fichier (offer) absente/invalide apres authentification");
                return;
            }
            var offer = FileTransferOffer.FromBytes(offerPayload);
            offerName = offer.FileName;
            offerBatchRemaining = offer.BatchRemaining;
            StartupLog.Mark($"filePull: offre recue - \"{offer.FileName}\" ({offer.FileSize} octets, {offer.BatchRemaining} en attente derriere)");
            Console.WriteLine($"[StageLinkPicker] FilePullListener: offre recue nom={offer.FileName} taille={offer.FileSize}");
            // Refused before creating any file; the sender then reads the refusal result.
            if (offer.FileSize < 0 || offer.FileSize > MaxFileSizeBytes)
            {
                StartupLog.Mark($"filePull: ECHEC - taille refusee ({offer.FileSize} octets)");
                MessageFramer.WriteMessage(stream, MessageType.FileTransferResult, 0,
                    new FileTransferResult(false, TooLargeMessage).ToBytes());
                FileReceiveFailed?.Invoke(this, (offer.FileName, TooLargeMessage, offer.BatchRemaining));
                return;
            }

            string tempPath;
            string topLevelPath;
            try
            {
                (tempPath, topLevelPath) = ReceiveFileToTemp(stream, offer);
            }
            catch (Exception ex)
            {
                StartupLog.Mark("filePull: ECHEC reception - " + ex.Message);
                // The broken batch is closed, so a file sent again starts a fresh folder.
                lock (_batchLock) _activeBatchRoot = null;
                Console.WriteLine($"[StageLinkPicker] FilePullListener: EXCEPTION reception - {ex.GetType().Name} - {ex.Message}");
                // The socket may already be dead; the failure event is still raised.
                try
                {
                    MessageFramer.WriteMessage(stream, MessageType.FileTransferResult, 0,
                        new FileTransferResult(false, ex.Message).ToBytes());
                }
                catch { }
                FileReceiveFailed?.Invoke(this, (offer.FileName, ex.Message, offer.BatchRemaining));
                return;
            }

            MessageFramer.WriteMessage(stream, MessageType.FileTransferResult, 0,
                new FileTransferResult(true, "").ToBytes());
            StartupLog.Mark($"filePull: SUCCES - \"{offer.FileName}\" recu dans {tempPath}");
            FileReceived?.Invoke(this, (tempPath, topLevelPath, offer.BatchRemaining));
        }
        catch (Exception ex)
        {
            StartupLog.Mark("filePull: EXCEPTION pendant le transfert - " + ex.Message);
            Console.WriteLine($"[StageLinkPicker] FilePullListener: EXCEPTION globale - {ex.GetType().Name} - {ex.Message}");
            if (offerName is not null)
                FileReceiveFailed?.Invoke(this, (offerName, ex.Message, offerBatchRemaining));
        }
        finally
        {
            lock (_lifecycleLock)
            {
                _activeClients.Remove(client);
            }
        }
    }

    // Filtre un chemin logique recu dans l'offre : segments dont les caracteres
    // invalides Windows sont remplaces, "." / "..", segments vides et segments
    // contenant ':' ignores.
    private static (string[] DirSegments, string LeafName) SanitizeRelativePath(string offerFileName)
    {
        // Example: "a\\..\\b/c:d/ x.txt " gives dirs ["a"] and leaf "x.txt", since "..", "c:d" and
        // the empty segments are dropped and each segment is trimmed.
        var segments = offerFileName.Replace('\\', '/')
            .Split('/')
            .Select(s => s.Trim())
            .Where(s => s.Length > 0 && s != "." && s != ".." && !s.Contains(':'))
            .ToArray();
        // An offer with no usable segment is saved as "fichier".
        var leaf = segments.Length > 0 ? segments[^1] : "fichier";
        foreach (var c in Path.GetInvalidFileNameChars()) leaf = leaf.Replace(c, '_');
        var dirs = (segments.Length > 1 ? segments.AsSpan()[..^1].ToArray() : [])
            .Select(s =>
            {
                var cleaned = s;
                foreach (var c in Path.GetInvalidFileNameChars()) cleaned = cleaned.Replace(c, '_');
                return cleaned;
            })
            .ToArray();
        return (dirs, leaf);
    }

    // Recree l'arborescence relative sous le repertoire du lot en cours ; renvoie le
    // chemin du fichier recu et celui de son element de premier niveau.
    private (string Path, string TopLevelPath) ReceiveFileToTemp(NetworkStream stream, FileTransferOffer offer)
    {
        var baseDir = Path.Combine(Path.GetTempPath(), "StageLink-recu");
        Directory.CreateDirectory(baseDir);
        PurgeOldTempFiles(baseDir);

        var (dirSegments, leafName) = SanitizeRelativePath(offer.FileName);
        // One random folder per batch, kept across connections until a file arrives with
        // BatchRemaining 0 or a transfer fails.
        string batchRoot;
        lock (_batchLock) batchRoot = _activeBatchRoot ??= Path.Combine(baseDir, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(batchRoot);
        var dir = dirSegments.Length == 0
            ? batchRoot
            : Path.Combine([batchRoot, .. dirSegments]);
        Directory.CreateDirectory(dir);
        var tempPath = Path.Combine(dir, leafName);

        var buffer = new byte[BufferSize];
        // CreateNew throws if the name already exists in the batch, and the sender receives that
        // exception's message.
        using (var outStream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.Read, BufferSize))
        {
            var remaining = offer.FileSize;
            long total = 0;
            while (remaining > 0)
            {
                var chunk = (int)Math.Min(BufferSize, remaining);
                // Reads exactly FileSize bytes; anything sent after them is not consumed as file
                // data.
                var read = stream.Read(buffer, 0, chunk);
                // End of stream before FileSize: the partial file is left on disk, in a batch folder
                // that the failure closes.
                if (read == 0)
                    throw new IOException($"Connexion interrompue apres {total} octet(s) recu(s) sur {offer.FileSize} attendu(s).");
                total += read;
                outStream.Write(buffer, 0, read);
                remaining -= read;
            }
        }
        // Example: for "dossier/sous/f.txt" this is batchRoot\dossier; for a plain name, the file
        // itself.
        var topLevelPath = dirSegments.Length == 0
            ? tempPath
            : Path.Combine(batchRoot, dirSegments[0]);
        // A failed transfer never reaches this line; HandleTransfer closes its batch instead.
        if (offer.BatchRemaining == 0) lock (_batchLock) _activeBatchRoot = null;
        Console.WriteLine($"[StageLinkPicker] FilePullListener: octets recus, fichier cree a {tempPath}");
        return (tempPath, topLevelPath);
    }

    // Repertoire du lot en cours, libere apres le dernier fichier du lot.
    private string? _activeBatchRoot;
    private readonly object _batchLock = new();

    // Supprime les repertoires de plus d'une heure, pour eviter que les fichiers
    // recus ne s'accumulent indefiniment.
    private void PurgeOldTempFiles(string root)
    {
        try
        {
            // Judged by creation time; the batch still open is kept, however old.
            var cutoff = DateTime.UtcNow - TimeSpan.FromHours(1);
            foreach (var dir in Directory.GetDirectories(root))
            {
                try
                {
                    if (dir != _activeBatchRoot && Directory.GetCreationTimeUtc(dir) < cutoff)
                        Directory.Delete(dir, recursive: true);
                }
                catch { }
            }
        }
        catch { }
    }

    public void Dispose()
    {
        List<TcpClient> clientsToClose;
        lock (_lifecycleLock)
        {
            if (_disposed) return;
            _disposed = true;
            _stopped = true;
            // Copied under the lock, then closed outside it so HandleTransfer can take the lock in
            // its finally.
            clientsToClose = new List<TcpClient>(_activeClients);
            _activeClients.Clear();
        }
        try { _listener.Stop(); } catch { }
        foreach (var client in clientsToClose)
        {
            try { client.Close(); } catch { }
        }
    }
}
