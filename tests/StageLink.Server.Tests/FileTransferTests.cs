/*
 * Runs a FileTransferServer for one paired device. Send opens a new connection per file and writes
 * the credentials, an offer (name, size, files still to come), then the raw content, and reads one
 * framed result. It returns null when the server closes without answering. FilePasteRequested
 * events fill _received, and FileReceiveFailed events fill _failed. Next waits up to the sandbox
 * timeout for the next paste event.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using StageLink.Common.Protocol;
using StageLink.Server.Net;
using StageLink.Server.Security;

namespace StageLink.Server.Tests;

/// <summary>H7: files sent by the Control are received into one batch folder (the paste itself is in
/// FormTests), then the rules of an offer.</summary>
public sealed class FileTransferTests : IDisposable
{
    private readonly PairingManager _pairing = new();
    private readonly FileTransferServer _server;
    private readonly int _port = Sandbox.FreePort();
    private readonly (Guid Id, byte[] Key) _device;
    private readonly BlockingCollection<(string TempFilePath, string SourceDescription, long FileSize, string Md5Hash, int Remaining)> _received = new();
    private readonly BlockingCollection<(string FileName, string Message)> _failed = new();

    public FileTransferTests()
    {
        _device = Sandbox.Pair(_pairing);
        _server = new FileTransferServer(_port, _pairing);
        _server.FilePasteRequested += (_, info) => _received.Add(info);
        _server.FileReceiveFailed += (_, info) => _failed.Add(info);
        _server.Start();
    }

    public void Dispose()
    {
        _server.Dispose();
        _pairing.Dispose();
    }

    /// <summary>
    /// size lets the offer claim a length other than the content's, and key replaces the paired
    /// key.
    /// </summary>
    private FileTransferResult? Send(string name, byte[] content, int remaining, long? size = null, byte[]? key = null)
    {
        using var client = Sandbox.Connect(_port);
        var stream = client.GetStream();
        try
        {
            stream.Write(MessageType.FileTransferAuth, new FileTransferAuth(_device.Id, key ?? _device.Key).ToBytes());
            stream.Write(MessageType.FileTransferOffer, new FileTransferOffer(name, size ?? content.Length, remaining).ToBytes());
            stream.Write(content, 0, content.Length);
            // false means the connection ended before a result came.
            if (!MessageFramer.TryReadMessage(stream, out var type, out _, out var payload)) return null;
            Assert.Equal(MessageType.FileTransferResult, type);
            return FileTransferResult.FromBytes(payload);
        }
        catch (IOException)
        {
            // Closed without a word.
            return null;
        }
    }

    private (string TempFilePath, string SourceDescription, long FileSize, string Md5Hash, int Remaining) Next()
    {
        Assert.True(_received.TryTake(out var info, Sandbox.Timeout));
        return info;
    }

    [Fact]
    public void ATwoFileBatchLandsInOneFolderWithEachFilesMd5()
    {
        // 600,000 bytes from a fixed seed (7), so the content is the same on every run.
        var big = new byte[600_000];
        new Random(7).NextBytes(big);
        // A remaining count of 1 keeps the batch open; the next file, sent with 0, closes it.
        Assert.True(Send("photo.bin", big, 1)!.Value.Accepted);
        Assert.True(Send("notes.txt", "bonjour"u8.ToArray(), 0)!.Value.Accepted);

        var first = Next();
        var second = Next();
        // The first event carries its own remaining count (1) and the full size.
        Assert.Equal((1, 600_000L), (first.Remaining, first.FileSize));
        Assert.Equal(0, second.Remaining);
        Assert.Equal(big, File.ReadAllBytes(first.TempFilePath));
        using (var md5 = MD5.Create())
        {
            // The server reports the hash as lowercase hex.
            Assert.Equal(Convert.ToHexString(md5.ComputeHash(big)).ToLowerInvariant(), first.Md5Hash);
        }
        // The description is the file name followed by a parenthesised part that starts with
        // "test-".
        Assert.StartsWith("photo.bin (test-", first.SourceDescription);
        Assert.Equal(Path.GetDirectoryName(first.TempFilePath), Path.GetDirectoryName(second.TempFilePath));

        // The batch is closed: the next file opens a new folder.
        Assert.True(Send("autre.txt", [1], 0)!.Value.Accepted);
        Assert.NotEqual(Path.GetDirectoryName(first.TempFilePath), Path.GetDirectoryName(Next().TempFilePath));
    }

    [Fact]
    public void ABatchCutOffMidwayIsReceivedWhenSentAgain()
    {
        Assert.True(Send("un.txt", [1], 1)!.Value.Accepted);
        // Offers 10 bytes, sends only 2, then closes: the server should report a failure for
        // deux.txt.
        using (var cut = Sandbox.Connect(_port))
        {
            var stream = cut.GetStream();
            stream.Write(MessageType.FileTransferAuth, new FileTransferAuth(_device.Id, _device.Key).ToBytes());
            stream.Write(MessageType.FileTransferOffer, new FileTransferOffer("deux.txt", 10, 0).ToBytes());
            stream.Write([1, 2], 0, 2);
        }
        Assert.True(_failed.TryTake(out var failure, Sandbox.Timeout));
        Assert.Equal("deux.txt", failure.FileName);

        // The whole batch is sent again from its first file.
        Assert.True(Send("un.txt", [1], 1)!.Value.Accepted);
        Assert.True(Send("deux.txt", new byte[10], 0)!.Value.Accepted);
        // Skips the first un.txt event, from before the cut. The resent un.txt and deux.txt must
        // then share one folder.
        Next();
        Assert.Equal(Path.GetDirectoryName(Next().TempFilePath), Path.GetDirectoryName(Next().TempFilePath));
    }

    [Fact]
    public void AnOfferStaysInItsBatchFolderAndIsRefusedWhenTooBigOrUnpaired()
    {
        // A name with "..", a "c:" segment and "." is still accepted.
        Assert.True(Send("../../dossier/c:/./évasion.txt", [1, 2], 0)!.Value.Accepted);
        var received = Next();
        var batch = Path.Combine(Path.GetTempPath(), "StageLink-colle");
        // Traced: the reported path is the "dossier" folder inside the batch folder, and
        // évasion.txt sits directly in it. So the "..", "c:" and "." parts were dropped.
        Assert.StartsWith(batch, received.TempFilePath);
        Assert.Equal("dossier", Path.GetFileName(received.TempFilePath));
        Assert.True(File.Exists(Path.Combine(received.TempFilePath, "évasion.txt")));

        // One byte over the limit is answered with a refusal, not a closed connection, and also
        // raises a failure event.
        var refused = Send("enorme.iso", [], 0, size: FileTransferServer.MaxFileSizeBytes + 1)!.Value;
        Assert.False(refused.Accepted);
        Assert.True(_failed.TryTake(out var failure, Sandbox.Timeout));
        Assert.Equal("enorme.iso", failure.FileName);

        // With the key replaced, no result comes back at all. The earlier paste event was already
        // taken by Next, so the queue must be empty.
        Assert.Null(Send("intrus.txt", [1], 0, key: new byte[32]));
        Assert.Empty(_received);
    }
}
