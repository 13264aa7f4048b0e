using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Reflection;
using StageLink.Client;
using StageLink.Client.Net;
using StageLink.Common.Protocol;
using StageLink.Server;
using StageLink.Server.Net;
using StageLink.Server.Security;

namespace StageLink.Integration.Tests;

/// <summary>
/// H6 / C7 / C8: the Host's clipboard as ServerForm joins it (ClipboardPushSender on its
/// ControlServer, text from the Control noted then set) and the Control's ControlClient and
/// FilePullListener as ClientForm joins them once paired. The two programs share one X clipboard
/// in this process, so each keeps to its own classes here: what the test copies, the Host copied.
/// </summary>
public sealed class ClipboardTests : IDisposable
{
    private readonly Desk _desk = Desk.Shared;
    private readonly PairingManager _pairing = new();
    private readonly ControlServer _server;
    private readonly ClipboardPushSender _sender;
    private readonly ControlClient _control = new();
    private readonly FilePullListener _pull;
    private readonly BlockingCollection<string> _texts = new();
    private readonly BlockingCollection<(string Path, string ClipboardPath, int BatchRemaining)> _files = new();
    private readonly ManualResetEventSlim _landed = new();

    public ClipboardTests()
    {
        var port = Sandbox.FreePort();
        // The file ports as the two windows set them: the Host pushes to its FilePullClientPort, the
        // Control listens on the Host's video port plus its FilePullPortOffset.
        static int Const(Type type, string name) => (int)type.GetField(name, BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        var pushPort = Const(typeof(ServerForm), "FilePullClientPort");
        var id = Guid.NewGuid();
        var key = Enumerable.Range(0, 32).Select(i => (byte)(i + 100)).ToArray();
        _pairing.Store.Authorize(id, key, "régie");
        _server = new ControlServer(port, _pairing);
        _sender = _desk.Run(() => new ClipboardPushSender(_server, _pairing.Store, pushPort));
        _server.ClipboardTextReceived += (_, payload) =>
        {
            _desk.Run(() =>
            {
                var text = System.Text.Encoding.UTF8.GetString(payload);
                _sender.NoteRemoteText(text);
                Clipboard.SetText(text);
            });
            _landed.Set();
        };
        _server.Start();
        _desk.Run(_sender.Start);

        _pull = new FilePullListener(Const(typeof(ServerForm), "VideoPort") + Const(typeof(ClientForm), "FilePullPortOffset"), id, key);
        _pull.FileReceived += (_, info) => _files.Add(info);
        _pull.Start();
        var approved = new ManualResetEventSlim();
        _control.StatusChanged += (_, status) =>
        {
            if (status.Kind == ConnectionStatusKind.Connected) _control.SendPairingHello(id, key, "régie");
        };
        _control.PairingResultReceived += (_, result) => { if (result.Status == PairingStatus.Approved) approved.Set(); };
        _control.TextReceived += (_, payload) => _texts.Add(System.Text.Encoding.UTF8.GetString(payload));
        _control.Connect("127.0.0.1", port);
        Assert.True(approved.Wait(Sandbox.Timeout), "not paired");
    }

    public void Dispose()
    {
        _control.Dispose();
        _pull.Dispose();
        _desk.Run(_sender.Dispose);
        _server.Dispose();
        _pairing.Dispose();
    }

    [Fact]
    public void TextGoesBothWaysWithoutEchoAndFilesCopiedOnTheHostReachTheControl()
    {
        _control.SendTextSync(System.Text.Encoding.UTF8.GetBytes("du contrôle ✓"));
        Assert.True(_landed.Wait(Sandbox.Timeout), "nothing reached the Host");
        Assert.Equal("du contrôle ✓", _desk.Run(() => Clipboard.GetText()));

        // The sender takes what it finds at its first look as already there: copy until one is sent.
        // The first text the Control gets is the Host's copy, not its own text sent back.
        string? received = null;
        for (var attempt = 0; received == null && attempt < 10; attempt++)
        {
            _desk.Run(() => Clipboard.SetText("copié sur l'hôte " + attempt));
            _texts.TryTake(out received, 2000);
        }
        Assert.StartsWith("copié sur l'hôte ", received);

        var dir = Path.Combine(Sandbox.Root, "copied-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(dir, "dossier", "sous"));
        File.WriteAllText(Path.Combine(dir, "seul.txt"), "seul");
        File.WriteAllText(Path.Combine(dir, "dossier", "sous", "b.txt"), "deux");
        _desk.Run(() =>
        {
            var items = new StringCollection();
            items.AddRange([Path.Combine(dir, "seul.txt"), Path.Combine(dir, "dossier")]);
            Clipboard.SetFileDropList(items);
        });
        var files = new[] { _files.Take("pushed file"), _files.Take("pushed file") }.OrderBy(f => f.Path, StringComparer.Ordinal).ToArray();
        // One batch: the folder arrives whole under the receive folder, beside the single file.
        Assert.Equal("deux", File.ReadAllText(Path.Combine(files[0].ClipboardPath, "sous", "b.txt")));
        Assert.Equal("dossier", Path.GetFileName(files[0].ClipboardPath));
        Assert.Equal("seul", File.ReadAllText(files[1].Path));
        Assert.Equal(Path.GetDirectoryName(files[0].ClipboardPath), Path.GetDirectoryName(files[1].Path));
        Assert.Equal([0, 1], files.Select(f => f.BatchRemaining).OrderBy(r => r));
    }
}
