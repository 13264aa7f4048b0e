/*
 * Joins a ControlServer and a ClipboardPushSender, with the test acting as the paired Control over
 * one TCP connection. The constructor pairs a device, builds and starts the sender on the shared
 * UiThread, and sends text that comes from the Control into the clipboard. It then connects and
 * expects Approved. After that, a background task moves every later message into _received.
 * CopyUntil repeats a copy on the Host until a given message arrives, because the sender skips
 * whatever the clipboard held when it started. The file test plays the Control's listener on
 * _pullPort and checks each pushed file.
 */
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Text;
using StageLink.Common.Protocol;
using StageLink.Server.Net;
using StageLink.Server.Security;

namespace StageLink.Server.Tests;

/// <summary>H6: the clipboard as ServerForm joins it: text from the Control lands in the Host's
/// clipboard (noted, so it is not sent back); text and files copied on the Host go to the Control,
/// the files to its file listener (played here by the test).</summary>
public sealed class ClipboardTests : IDisposable
{
    private readonly PairingManager _pairing = new();
    private readonly ControlServer _server;
    private readonly UiThread _ui = UiThread.Shared;
    private readonly ClipboardPushSender _sender;
    private readonly int _port = Sandbox.FreePort();
    /// <summary>
    /// The port the sender pushes files to. It is chosen here, but only listened on inside the file
    /// test.
    /// </summary>
    private readonly int _pullPort = Sandbox.FreePort();
    private readonly (Guid Id, byte[] Key) _device;
    private readonly TcpClient _client;
    private readonly BlockingCollection<(MessageType Type, byte[] Payload)> _received = new();
    /// <summary>
    /// Set only after the Control's text is in the clipboard, because Run returns once its lambda
    /// has finished.
    /// </summary>
    private readonly ManualResetEventSlim _landed = new();

    public ClipboardTests()
    {
        _device = Sandbox.Pair(_pairing);
        _server = new ControlServer(_port, _pairing);
        // The sender is created, started and disposed on the UI thread, where every clipboard call
        // in this file runs.
        _sender = _ui.Run(() => new ClipboardPushSender(_server, _pairing.Store, _pullPort));
        _server.ClipboardTextReceived += (_, payload) =>
        {
            _ui.Run(() =>
            {
                var text = System.Text.Encoding.UTF8.GetString(payload);
                // The text is noted before it is set, so when the sender next reads the clipboard
                // it already knows the text came from the Control.
                _sender.NoteRemoteText(text);
                Clipboard.SetText(text);
            });
            _landed.Set();
        };
        _server.Start();
        _ui.Run(_sender.Start);

        _client = Sandbox.Connect(_port);
        var stream = _client.GetStream();
        stream.Write(MessageType.PairingHello, new PairingHello(_device.Id, _device.Key, "x").ToBytes());
        // The Approved reply is read here, before the reader task starts, so it never ends up in
        // _received.
        Assert.Equal(PairingStatus.Approved, PairingResult.FromBytes(stream.Read().Payload).Status);
        _ = Task.Run(() =>
        {
            // Any read failure, including the one caused by disposing _client, completes the
            // collection. From then on, TryTake returns false at once instead of waiting.
            try { while (true) _received.Add(stream.Read()); }
            catch { _received.CompleteAdding(); }
        });
    }

    public void Dispose()
    {
        // The client goes first, so the reader task ends before the sender and the server are torn
        // down.
        _client.Dispose();
        _ui.Run(_sender.Dispose);
        _server.Dispose();
        _pairing.Dispose();
    }

    /// <summary>Copies on the Host until the sender, which ignores what it found at start, sends it.</summary>
    private T CopyUntil<T>(Action<int> copy, Func<T?> arrived) where T : class
    {
        // Up to 10 copies, each followed by 2 s of polling: roughly 20 s before the failure is
        // thrown. Passing the attempt number lets each copy differ (for example "copié sur l'hôte
        // 0", then "... 1"), so every copy is a new clipboard change.
        for (var attempt = 0; attempt < 10; attempt++)
        {
            _ui.Run(() => copy(attempt));
            var end = DateTime.UtcNow.AddSeconds(2);
            while (DateTime.UtcNow < end)
            {
                // arrived returns null to keep waiting. Its first non-null value ends the loop.
                if (arrived() is { } result) return result;
            }
        }
        throw new Xunit.Sdk.XunitException("nothing was sent to the Control");
    }

    [Fact]
    public void TextGoesBothWaysAndTheControlsTextIsNotSentBack()
    {
        // Non-ASCII text checks that the UTF-8 encoding survives both directions.
        const string fromControl = "depuis le contrôle ✓";
        _client.GetStream().Write(MessageType.ClipboardTextSync, System.Text.Encoding.UTF8.GetBytes(fromControl));
        // Few clipboard calls from the test: on Mono one made while the sender reads the clipboard
        // can leave that read waiting.
        Assert.True(_landed.Wait(Sandbox.Timeout));
        // Read on the UI thread, like every other clipboard call in this file.
        Assert.Equal(fromControl, _ui.Run(() => Clipboard.GetText()));

        var sent = CopyUntil(
            attempt => Clipboard.SetText("copié sur l'hôte " + attempt),
            () => _received.TryTake(out var m, 100) && m.Type == MessageType.ClipboardTextSync ? System.Text.Encoding.UTF8.GetString(m.Payload) : null);
        // Each probe takes one message, waiting up to 100 ms; a message of another type is
        // dropped, not put back.
        Assert.StartsWith("copié sur l'hôte ", sent);
        // Among the messages still queued, the Control's own text must never appear as a sync from
        // the Host.
        Assert.DoesNotContain(_received.ToArray(), m => m.Type == MessageType.ClipboardTextSync && System.Text.Encoding.UTF8.GetString(m.Payload) == fromControl);

        // Once the Control's text has come back (swallowed), the same text copied on the Host
        // later is the Host's own copy: it is sent.
        var again = CopyUntil(
            attempt => Clipboard.SetText(attempt % 2 == 0 ? fromControl : "copié sur l'hôte"),
            () => _received.TryTake(out var m, 100) && m.Type == MessageType.ClipboardTextSync && System.Text.Encoding.UTF8.GetString(m.Payload) == fromControl ? fromControl : null);
        // Even attempts copy the Control's text and odd ones other text, so every copy changes the
        // clipboard. Only the Control's text ends the wait.
        Assert.Equal(fromControl, again);
    }

    [Fact]
    public void FilesAndFoldersCopiedOnTheHostArePushedOneByOne()
    {
        // Each entry holds one pushed file: the credentials it came with, its offer, and its
        // content as text.
        var pushes = new BlockingCollection<(FileTransferAuth Auth, FileTransferOffer Offer, string Text)>();
        var listener = new TcpListener(IPAddress.Loopback, _pullPort);
        listener.Start();
        _ = Task.Run(() =>
        {
            try
            {
                while (true)
                {
                    // One connection per file: credentials, offer, exactly FileSize raw bytes,
                    // then an Accepted result back.
                    using var connection = listener.AcceptTcpClient();
                    var stream = connection.GetStream();
                    var auth = FileTransferAuth.FromBytes(stream.Read().Payload);
                    var offer = FileTransferOffer.FromBytes(stream.Read().Payload);
                    var bytes = new byte[offer.FileSize];
                    // A read can return fewer bytes than asked for, so reading continues until the
                    // buffer is full.
                    for (var got = 0; got < bytes.Length;) got += stream.Read(bytes, got, bytes.Length - got);
                    stream.Write(MessageType.FileTransferResult, new FileTransferResult(true, "").ToBytes());
                    // Recorded only after the result has been written back to the sender.
                    pushes.Add((auth, offer, System.Text.Encoding.UTF8.GetString(bytes)));
                }
            }
            catch { }
        });
        var pushed = new ConcurrentQueue<string>();
        _sender.FilePushed += (_, name) => pushed.Enqueue(name);

        try
        {
            var first = CopyUntil(attempt =>
            {
                // Each attempt builds a fresh folder (copy0, copy1, ...), so a later copy lists
                // different paths.
                var dir = Path.Combine(Sandbox.Root, "copy" + attempt);
                Directory.CreateDirectory(Path.Combine(dir, "dossier", "sous"));
                File.WriteAllText(Path.Combine(dir, "seul.txt"), "seul");
                File.WriteAllText(Path.Combine(dir, "dossier", "a.txt"), "un");
                File.WriteAllText(Path.Combine(dir, "dossier", "sous", "b.txt"), "deux");
                var items = new StringCollection();
                // One file plus one folder holding two nested files: three files to push once the
                // folder is expanded.
                items.AddRange([Path.Combine(dir, "seul.txt"), Path.Combine(dir, "dossier")]);
                Clipboard.SetFileDropList(items);
            }, () => pushes.TryTake(out var p, 100) ? new[] { p } : null)[0];

            // The first push arrived during CopyUntil; the other two of the same batch are awaited
            // here.
            var all = new[] { first }.Concat(Enumerable.Range(0, 2).Select(_ =>
            {
                Assert.True(pushes.TryTake(out var p, Sandbox.Timeout));
                return p;
            })).ToList();
            Assert.All(all, p => Assert.True(p.Auth.DeviceId == _device.Id && p.Auth.Key.SequenceEqual(_device.Key)));
            // One batch: each offer tells how many files follow it.
            Assert.Equal([2, 1, 0], all.Select(p => p.Offer.BatchRemaining).ToArray());
            // Compared after an ordinal sort, so the order of the pushes does not matter. Folder
            // files are named by their path relative to the copied item, with forward slashes.
            Assert.Equal(
                [("dossier/a.txt", "un"), ("dossier/sous/b.txt", "deux"), ("seul.txt", "seul")],
                all.Select(p => (p.Offer.FileName, p.Text)).OrderBy(p => p.FileName, StringComparer.Ordinal).ToArray());
            // At least 3, since an earlier attempt may also have been pushed. A QueueCount of 0
            // means nothing is left to send.
            Assert.True(Sandbox.Eventually(() => pushed.Count >= 3 && _sender.QueueCount == 0));
        }
        finally
        {
            listener.Stop();
        }
    }
}
