/*
 * Starts a FilePullListener per test instance on a free loopback port, with a fixed device id and
 * key. Its received and failed events are queued in blocking collections. Send pushes a real file
 * with FileTransferClient and blocks on the result. Offer writes the auth and offer by hand, for
 * the cut-off, wrong-key and oversize cases. Next waits up to Sandbox.TimeoutMs for each event,
 * and Dispose stops the listener.
 */
using System.Collections.Concurrent;
using System.Net;
using StageLink.Client.Net;
using StageLink.Common.Protocol;

namespace StageLink.Client.Tests;

/// <summary>
/// Files between the two machines: the Control's sender (FileTransferClient, what a drop or
/// Ctrl+V sends) and its receiver (FilePullListener, what the Host pushes into the clipboard)
/// speak the same auth, offer, bytes, result exchange, so each plays the other's peer here.
/// </summary>
public sealed class FileTransferTests : IDisposable
{
    private readonly Guid _id = Guid.NewGuid();
    /// <summary>
    /// Key bytes are 0, 7, 14 and so on; casting keeps only the low byte.
    /// </summary>
    private readonly byte[] _key = Enumerable.Range(0, 32).Select(i => (byte)(i * 7)).ToArray();
    private readonly int _port = Sandbox.FreePort();
    private readonly FilePullListener _listener;
    private readonly BlockingCollection<(string Path, string ClipboardPath, int BatchRemaining)> _received = new();
    private readonly BlockingCollection<(string FileName, string Message, int BatchRemaining)> _failed = new();
    /// <summary>
    /// Each instance writes its sources into its own folder.
    /// </summary>
    private readonly string _source = Path.Combine(Sandbox.Root, "source-" + Guid.NewGuid().ToString("N"));

    public FileTransferTests()
    {
        _listener = new FilePullListener(_port, _id, _key);
        _listener.FileReceived += (_, info) => _received.Add(info);
        _listener.FileReceiveFailed += (_, info) => _failed.Add(info);
        _listener.Start();
    }

    public void Dispose() => _listener.Dispose();

    private string SourceFile(string name, string content)
    {
        var path = Path.Combine(_source, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>
    /// Blocks on Result. batchRemaining tells the receiver how many files still follow in the
    /// batch.
    /// </summary>
    private (bool Ok, string Message) Send(string path, string? relativeName, int batchRemaining)
        => FileTransferClient.SendFileAsync("127.0.0.1", _port, _id, _key, path, null, relativeName: relativeName, batchRemaining: batchRemaining).Result;

    /// <summary>
    /// Fails with "no event" rather than hanging when nothing arrives in time.
    /// </summary>
    private T Next<T>(BlockingCollection<T> events)
    {
        Assert.True(events.TryTake(out var item, Sandbox.TimeoutMs), "no event");
        return item;
    }

    [Fact]
    public void AFolderArrivesAsOneBatchWhoseTopFolderGoesToTheClipboard()
    {
        // Counts 1 then 0 make the two files one batch under the top folder Photos.
        Assert.Equal((true, ""), Send(SourceFile("a.txt", "A"), "Photos/a.txt", 1));
        Assert.Equal((true, ""), Send(SourceFile("b.txt", "B"), "Photos/sub/b.txt", 0));
        var a = Next(_received);
        var b = Next(_received);

        Assert.Equal("Photos", Path.GetFileName(a.ClipboardPath));
        Assert.Equal(a.ClipboardPath, b.ClipboardPath);
        Assert.Equal("A", File.ReadAllText(a.Path));
        // b's relative path is rebuilt under that top folder, sub folder included.
        Assert.Equal("B", File.ReadAllText(Path.Combine(b.ClipboardPath, "sub", "b.txt")));
        Assert.Equal((1, 0), (a.BatchRemaining, b.BatchRemaining));

        // A name climbing out of the batch folder stays inside it, in a new batch.
        Assert.True(Send(SourceFile("c.txt", "C"), "../../c.txt", 0).Ok);
        var c = Next(_received);
        // A lone file is itself the clipboard entry.
        Assert.Equal(c.Path, c.ClipboardPath);
        // Two levels up from the file is the StageLink-recu folder in temp, so the file sits in a
        // batch folder directly inside it.
        Assert.Equal(Path.Combine(Path.GetTempPath(), "StageLink-recu"), Path.GetDirectoryName(Path.GetDirectoryName(c.Path)));
        Assert.NotEqual(Path.GetDirectoryName(a.ClipboardPath), Path.GetDirectoryName(c.Path));
    }

    /// <summary>Opens a raw connection that authenticates with <paramref name="key"/> and makes the offer.</summary>
    private TcpClient Offer(byte[] key, FileTransferOffer offer)
    {
        var client = new TcpClient();
        client.Connect(IPAddress.Loopback, _port);
        client.ReceiveTimeout = Sandbox.TimeoutMs;
        var stream = client.GetStream();
        stream.Write(MessageType.FileTransferAuth, new FileTransferAuth(_id, key).ToBytes());
        stream.Write(MessageType.FileTransferOffer, offer.ToBytes());
        return client;
    }

    [Fact]
    public void AFileCutOffMidBatchIsReceivedWhenSentAgain()
    {
        // The offer promises 10 bytes, but only 4 are written before the connection closes. That
        // must raise a failure naming the file.
        using (var cut = Offer(_key, new FileTransferOffer("film.mov", 10, 1)))
        {
            cut.GetStream().Write([1, 2, 3, 4], 0, 4);
        }
        Assert.Equal("film.mov", Next(_failed).FileName);

        // The same name is then sent whole, with all 10 bytes, and must be received normally.
        Assert.Equal((true, ""), Send(SourceFile("film.mov", "0123456789"), "film.mov", 0));
        Assert.Equal("0123456789", File.ReadAllText(Next(_received).Path));
    }

    [Fact]
    public void AWrongKeyIsClosedWithoutAnswerOrFile()
    {
        bool answered;
        // The listener closes after the auth, with the offer unread, so sending the offer or
        // reading the answer may meet a reset.
        try
        {
            using var client = Offer(new byte[32], new FileTransferOffer("x.txt", 1, 0));
            // False means the stream ended before any framed message came back.
            answered = MessageFramer.TryReadMessage(client.GetStream(), out _, out _, out _);
        }
        catch (IOException) { answered = false; }
        Assert.False(answered);
        Assert.Empty(_received);
        Assert.Empty(_failed);
    }

    [Fact]
    public void AnOfferOverTwoGigabytesIsRefusedBeforeAnyByte()
    {
        // 3L << 30 is 3 GiB, 3,221,225,472 bytes, which is above the 2 GiB limit. The batch count
        // 2 must come back in the failure event.
        using var client = Offer(_key, new FileTransferOffer("huge.bin", 3L << 30, 2));
        var stream = client.GetStream();

        var (type, payload) = stream.Read();
        var result = FileTransferResult.FromBytes(payload);
        Assert.Equal(MessageType.FileTransferResult, type);
        Assert.False(result.Accepted);
        // The failure event carries the same message as the refusal sent on the wire.
        Assert.Equal(("huge.bin", result.Message, 2), Next(_failed));
        Assert.Empty(_received);
    }
}
