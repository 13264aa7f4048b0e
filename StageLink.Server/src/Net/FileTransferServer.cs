using System.Net;
using System.Net.Sockets;
using StageLink.Common.Protocol;
using StageLink.Server.Diagnostics;
using StageLink.Server.Security;

namespace StageLink.Server.Net;

/// <summary>
/// Dedicated TCP channel for pushing files from the Android client to this
/// machine. Every transfer is authenticated with the pairing key before any
/// file bytes are read, so only an already-paired device can send anything.
/// Each batch of files is written into its own GUID-named subfolder of the
/// system temp directory, preserving the source's relative folder structure.
/// Each file's content is read fully off the socket *before* the Ack is sent
/// back.
/// </summary>
public sealed class FileTransferServer : IDisposable
{
    /// <summary>
    /// Upper bound applied to any single file.
    /// </summary>
    public const long MaxFileSizeBytes = 2147483648L; // 2 GiB

    /// <summary>
    /// Batch folders older than this are removed by PurgeOldTempFiles before the next file is
    /// received.
    /// </summary>
    private static readonly TimeSpan TempFileLifetime = TimeSpan.FromHours(1);

    /// <summary>Receive/pull timeout — defence in depth against a connection that stops sending without closing.</summary>
    private const int ReceiveTimeoutMs = 30_000;
    private readonly TcpListener _listener;
    private readonly PairingManager _pairing;
    /// <summary>
    /// Written by Dispose and read by the accept loop without a lock; the loop also ends through
    /// the ObjectDisposedException raised by Stop.
    /// </summary>
    private bool _stopped;

    /// <summary>GUID-named folder of the batch currently being received, or null between batches.</summary>
    private string? _activeBatchRoot;
    private readonly object _batchLock = new();

    public FileTransferServer(int port, PairingManager pairing)
    {
        _listener = new TcpListener(IPAddress.Any, port);
        _pairing = pairing;
    }

    /// <summary>
    /// Raised (on a background thread) after a transfer has been fully received
    /// and saved. The subscriber is responsible for deciding what to do with the
    /// file next — typically copying it to the clipboard and simulating a paste.
    /// </summary>
    // (pastePath, "fileName (sourceDeviceName)", fileSize, MD5 of the saved file, remainingInPackage)
    public event EventHandler<(string TempFilePath, string SourceDescription, long FileSize, string Md5Hash, int Remaining)>? FilePasteRequested;

    /// <summary>Raised when a transfer fails to save, with a human-readable reason.</summary>
    /// The first element is the offered file name: nothing was saved.
    public event EventHandler<(string FileName, string Message)>? FileReceiveFailed;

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
            _ = Task.Run(() => HandleTransfer(client));
        }
    }

    private void HandleTransfer(TcpClient client)
    {
        using (client)
        {
            try
            {
                // Applies to every read, the authentication message included, so a silent peer
                // ends after 30 s with an IOException.
                client.ReceiveTimeout = ReceiveTimeoutMs;
                var stream = client.GetStream();

                // --- Authentication ---
                if (!MessageFramer.TryReadMessage(stream, out var authType, out _, out var authPayload))
                {
                    return;
                }

                if (authType != MessageType.FileTransferAuth)
                {
                    return;
                }

                var auth = FileTransferAuth.FromBytes(authPayload);
                // A failed check sends nothing back, so an unpaired device learns nothing from the
                // reply.
                if (!_pairing.IsAuthorized(auth.DeviceId, auth.Key))
                {
                    // No response — the connection is simply closed.
                    return;
                }

                // Name is looked up only for the notification; an id missing from the store shows
                // as "?".
                var deviceName = _pairing.Store.List().FirstOrDefault(d => d.DeviceId == auth.DeviceId)?.DeviceName ?? "?";

                // --- Offer ---
                if (!MessageFramer.TryReadMessage(stream, out var offerType, out _, out var offerPayload))
                {
                    return;
                }

                if (offerType != MessageType.FileTransferOffer)
                {
                    return;
                }

                var offer = FileTransferOffer.FromBytes(offerPayload);
                StartupLog.Mark($"filetransfer: offre recue - \"{offer.FileName}\" ({offer.FileSize} octets) depuis {client.Client.RemoteEndPoint}");

                // Negative sizes are rejected here as well, since the receive loop would otherwise
                // write an empty file and report success.
                if (offer.FileSize < 0 || offer.FileSize > MaxFileSizeBytes)
                {
                    StartupLog.Mark("filetransfer: ECHEC (taille refusee) - Fichier trop volumineux (plus de 2 Go).");
                    MessageFramer.WriteMessage(stream, MessageType.FileTransferResult, 0, new FileTransferResult(false, "Fichier trop volumineux (plus de 2 Go).").ToBytes());
                    FileReceiveFailed?.Invoke(this, (offer.FileName, "Fichier trop volumineux (plus de 2 Go)."));
                    return;
                }

                string savePath, tempPath;
                try
                {
                    (savePath, tempPath) = ReceiveFileToTemp(stream, offer);
                }
                catch (Exception saveEx)
                {
                    StartupLog.Mark($"filetransfer: ECHEC reception - {saveEx.Message}");
                    // The broken batch is closed, so the files sent again start a fresh folder.
                    lock (_batchLock) _activeBatchRoot = null;
                    try
                    {
                        MessageFramer.WriteMessage(stream, MessageType.FileTransferResult, 0, new FileTransferResult(false, saveEx.Message).ToBytes());
                    }
                    catch
                    {
                        // Ignore — connection may already be dead.
                    }

                    FileReceiveFailed?.Invoke(this, (offer.FileName, saveEx.Message));
                    return;
                }

                StartupLog.Mark($"filetransfer: reception terminee avec succes - {tempPath} ({offer.FileSize} octets, {offer.BatchRemaining} en attente derriere)");

                string md5;
                using (var saved = File.OpenRead(savePath)) using (var hash = System.Security.Cryptography.MD5.Create())
                    md5 = Convert.ToHexString(hash.ComputeHash(saved)).ToLowerInvariant();

                // Announced before the Ack: the Control sends the batch's next file only once it has
                // the Ack, so the files reach the paste in their order.
                FilePasteRequested?.Invoke(this, (tempPath, $"{Path.GetFileName(offer.FileName)} ({deviceName})", offer.FileSize, md5, offer.BatchRemaining));

                // Sent only after the file is fully written and closed, so an Ack means the bytes
                // are on disk.
                MessageFramer.WriteMessage(stream, MessageType.FileTransferResult, 0, new FileTransferResult(true, "").ToBytes());
                return;
            }
            catch (Exception ex)
            {
                // Connection dropped or I/O error — no Ack, so the phone knows the transfer failed.
                StartupLog.Mark($"filetransfer: ECHEC / connexion coupee avant la fin de la negociation - {ex.Message}");
                return;
            }
        }
    }

    /// <summary>
    /// Splits a client-supplied offer filename (which may contain '/' or '\\'
    /// separators for nested files inside a dropped folder) into its
    /// sanitized relative folder parts and the sanitized bare filename —
    /// every component goes through Path.GetInvalidFileNameChars replacement
    /// and '.'/'..'/drive-prefix rejection.
    /// </summary>
    private static (string[] folderParts, string fileName) SanitizeRelativePath(string offerFileName)
    {
        // Both separators are normalized; empty, '.', '..' and any part holding ':' are dropped,
        // so nothing can climb out of the batch folder or name a drive. "a/../b.txt" becomes ["a",
        // "b.txt"].
        var parts = offerFileName.Replace('\\', '/').Split('/')
            .Select(s => s.Trim())
            .Where(s => s.Length > 0 && s != "." && s != ".." && !s.Contains(':'))
            .ToArray();

        static string SanitizeName(string s)
        {
            foreach (var c in Path.GetInvalidFileNameChars())
            {
                s = s.Replace(c, '_');
            }

            return s;
        }

        // An offer name reduced to nothing falls back to "fichier".
        var fileName = parts.Length > 0 ? parts[^1] : "fichier";
        fileName = SanitizeName(fileName);
        var folderParts = parts.Length > 1 ? parts.SkipLast(1).Select(SanitizeName).ToArray() : [];

        return (folderParts, fileName);
    }

    /// <summary>
    /// Receives one file's bytes into the current batch's GUID-named subfolder
    /// of the system temp directory, preserving the source's relative folder
    /// structure; the batch folder is released once the last file of the batch
    /// has arrived. The whole file is read to disk before returning, so the
    /// caller's Ack always follows a fully-written, closed file. Stale
    /// subfolders from earlier batches are swept first.
    /// </summary>
    private (string savePath, string pasteTargetPath) ReceiveFileToTemp(System.IO.Stream stream, FileTransferOffer offer)
    {
        var root = Path.Combine(Path.GetTempPath(), "StageLink-colle");
        Directory.CreateDirectory(root);
        PurgeOldTempFiles(root);

        var (folderParts, fileName) = SanitizeRelativePath(offer.FileName);
        // A new GUID folder is created only when no batch is open; every later file of the same
        // batch reuses it.
        string batchRoot;
        lock (_batchLock) batchRoot = _activeBatchRoot ??= Path.Combine(root, $"{Guid.NewGuid():N}");
        var folderPath = Path.Combine([batchRoot, .. folderParts]);
        Directory.CreateDirectory(folderPath);

        var savePath = Path.Combine(folderPath, fileName);
        var buffer = new byte[256 * 1024];
        // CreateNew throws if the file already exists, so a duplicate name within a batch fails
        // that transfer instead of overwriting.
        using (var file = new FileStream(savePath, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 256 * 1024))
        {
            long remaining = offer.FileSize;
            long written = 0;
            while (remaining > 0)
            {
                // Cast is safe because the value never exceeds the 256 KB buffer.
                var toRead = (int)Math.Min(buffer.Length, remaining);
                var read = stream.Read(buffer, 0, toRead);
                // Zero bytes read means the peer closed early; the partial file is left behind for
                // the purge to remove, in a batch folder that the failure closes.
                if (read == 0)
                {
                    throw new IOException($"Connexion interrompue apres {written} octet(s) recu(s) sur {offer.FileSize} attendu(s).");
                }

                written += read;
                file.Write(buffer, 0, read);
                remaining -= read;
            }
        }

        // Point the caller at the file itself when it sits directly under the
        // batch root, or at its top-level folder when it belongs to a dropped
        // folder.
        var pasteTargetPath = folderParts.Length == 0
            ? savePath
            : Path.Combine(batchRoot, folderParts[0]);

        // Zero remaining closes the batch, so the next offer starts a fresh folder. If a batch
        // breaks off before this, HandleTransfer closes it.
        if (offer.BatchRemaining == 0)
        {
            lock (_batchLock) _activeBatchRoot = null;
        }

        return (savePath, pasteTargetPath);
    }

    /// <summary>
    /// Deletes per-batch subfolders that are older than a fixed lifetime —
    /// done just before receiving a new file.
    /// </summary>
    private void PurgeOldTempFiles(string root)
    {
        try
        {
            var cutoff = DateTime.UtcNow - TempFileLifetime;
            foreach (var directory in Directory.GetDirectories(root))
            {
                try
                {
                    // Uses creation time; the batch still open is kept, however old.
                    if (directory != _activeBatchRoot && Directory.GetCreationTimeUtc(directory) < cutoff)
                    {
                        Directory.Delete(directory, recursive: true);
                    }
                }
                catch
                {
                    // Ignore — a single locked folder shouldn't stop the rest.
                }
            }
        }
        catch
        {
            // Ignore — best effort, never blocks saving a new file.
        }
    }

    public void Dispose()
    {
        _stopped = true;
        _listener.Stop();
    }
}
