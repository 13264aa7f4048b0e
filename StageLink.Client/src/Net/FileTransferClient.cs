/*
 * Sends one file over a new TCP connection. SendFileAsync moves the synchronous socket work onto
 * the thread pool. SendFileCore then writes a framed auth message and a framed offer, streams the
 * raw file bytes with no framing, and reads one framed result. The four steps must stay in that
 * order.
 */
using System.Net.Sockets;
using StageLink.Common.Protocol;

namespace StageLink.Client.Net;

/// <summary>
/// Envoi TCP d'un fichier vers l'ecouteur de fichiers du serveur : authentifie avec
/// l'identifiant/la cle d'appairage partages, annonce le nom/la taille, transmet
/// les octets puis lit le resultat (message dedie, pas le canal d'entrees).
/// </summary>
public static class FileTransferClient
{
    private const int BufferSize = 262144;

    /// <summary>
    /// If the token is already cancelled, Task.Run never starts the transfer and the returned task
    /// is cancelled.
    /// </summary>
    public static Task<(bool Ok, string Message)> SendFileAsync(string host, int port,
        Guid deviceId, byte[] key, string filePath, IProgress<double>? progress,
        CancellationToken cancellationToken = default, string? relativeName = null,
        int batchRemaining = 0)
    {
        // Les operations de socket sont synchrones : le transfert tourne sur le ThreadPool.
        return Task.Run(() => SendFileCore(host, port, deviceId, key, filePath, progress,
            cancellationToken, relativeName, batchRemaining), cancellationToken);
    }

    private static (bool Ok, string Message) SendFileCore(string host, int port,
        Guid deviceId, byte[] key, string filePath, IProgress<double>? progress,
        CancellationToken cancellationToken, string? relativeName, int batchRemaining)
    {
        var info = new FileInfo(filePath);
        if (!info.Exists) return (false, "Fichier introuvable.");

        using var client = new TcpClient();
        client.Connect(host, port);
        client.NoDelay = true;
        using var stream = client.GetStream();

        MessageFramer.WriteMessage(stream, MessageType.FileTransferAuth, 0,
            new FileTransferAuth(deviceId, key).ToBytes());
        // relativeName, when given, replaces the bare file name so it can carry a relative path.
        // batchRemaining is passed through to the offer.
        MessageFramer.WriteMessage(stream, MessageType.FileTransferOffer, 0,
            new FileTransferOffer(relativeName ?? info.Name, info.Length, batchRemaining).ToBytes());

        var buffer = new byte[BufferSize];
        using (var fs = info.OpenRead())
        {
            long sent = 0;
            int read;
            while ((read = fs.Read(buffer, 0, BufferSize)) > 0)
            {
                // Cancellation is checked only between chunks and throws
                // OperationCanceledException; the using blocks then close the file and socket.
                cancellationToken.ThrowIfCancellationRequested();
                stream.Write(buffer, 0, read);
                sent += read;
                // For example, two 262144-byte chunks of a 1048576-byte file report 0.5. An empty
                // file never enters the loop, so it reports nothing.
                progress?.Report(info.Length > 0 ? (double)sent / info.Length : 1);
            }
        }

        // A closed stream or any other message type counts as failure. Otherwise the peer's
        // Accepted flag and text are returned unchanged.
        if (!MessageFramer.TryReadMessage(stream, out var type, out _, out var payload)
            || type != MessageType.FileTransferResult)
            return (false, "Pas de reponse du serveur apres l'envoi.");

        var result = FileTransferResult.FromBytes(payload);
        return (result.Accepted, result.Message);
    }
}
