/*
 * Drives the control channel end to end: a paired device authenticates, sends one message of each
 * input type, then the test checks every event written to the input log and the cursor position
 * sent back. The constructor wires ControlServer and SessionCoordinator the way the Host does.
 * Authorizing the channel starts the session, and the session starts the cursor watcher. A
 * disconnect undoes both.
 */
using StageLink.Common.Protocol;
using StageLink.Server.Net;
using StageLink.Server.Security;

namespace StageLink.Server.Tests;

/// <summary>H5: remote input on the control channel as ServerForm joins it (the authorized channel
/// starts the session, which starts the cursor watcher). SendInput and the cursor are the user32
/// stand-in's: it logs each event and moves its own pointer.</summary>
public sealed class InputTests : IDisposable
{
    private readonly PairingManager _pairing = new();
    private readonly ControlServer _server;
    private readonly SessionCoordinator _session = new();
    private readonly int _port = Sandbox.FreePort();

    public InputTests()
    {
        _server = new ControlServer(_port, _pairing);
        // Only ClientAuthorized starts the session, so a connection that never passes PairingHello
        // starts no cursor watcher.
        _server.ClientAuthorized += (_, _) => _session.ChannelConnected("control");
        _server.ClientDisconnected += (_, _) => _session.ChannelDisconnected("control");
        _session.SessionStarted += (_, _) => _server.StartCursorWatcher();
        _session.SessionEnded += (_, _) => _server.StopCursorWatcher();
        _server.Start();
    }

    public void Dispose()
    {
        _server.Dispose();
        _pairing.Dispose();
    }

    [Fact]
    public void MouseKeysAndTextAreInjectedAndTheCursorComesBack()
    {
        var screen = Screen.PrimaryScreen.Bounds;
        // The capture size, which the video channel reports (CaptureSizeChanged).
        _server.SetCapturedSize(screen.Width, screen.Height);
        var device = Sandbox.Pair(_pairing);
        // Cleared so that only this test's events are counted and compared in order below.
        File.Delete(Sandbox.InputLog);

        using var client = Sandbox.Connect(_port);
        var stream = client.GetStream();
        stream.Write(MessageType.PairingHello, new PairingHello(device.Id, device.Key, "x").ToBytes());
        Assert.Equal(PairingStatus.Approved, PairingResult.FromBytes(stream.Read().Payload).Status);
        // The watcher, started once the channel is authorized, reports a shape whose kind is the
        // first payload byte; ReadUntil skips whatever the server sends before it.
        Assert.Equal(CursorKind.Arrow, (CursorKind)stream.ReadUntil(MessageType.CursorShape)[0]);

        stream.Write(MessageType.InputMouseMove, new MouseMoveInput(0.5f, 0.25f).ToBytes());
        stream.Write(MessageType.InputMouseButton, new MouseButtonInput(0.5f, 0.25f, MouseButtonKind.Right, true).ToBytes());
        stream.Write(MessageType.InputMouseButton, new MouseButtonInput(0.5f, 0.25f, MouseButtonKind.Right, false).ToBytes());
        stream.Write(MessageType.InputMouseWheel, new MouseWheelInput(-120).ToBytes());
        stream.Write(MessageType.InputKey, new KeyInput(0x41, true).ToBytes());
        stream.Write(MessageType.InputKey, new KeyInput(0x41, false).ToBytes());
        stream.Write(MessageType.InputText, new TextInput("é").ToBytes());
        // The payload 42 is echoed back, which tells this pong apart from any other.
        stream.Write(MessageType.Ping, BitConverter.GetBytes(42L));

        // The pong follows the injected events; the moved pointer comes back normalised on the
        // captured screen, before or after it.
        var (pong, moved) = (false, false);
        // Loops until both are seen, in either order. A closed connection fails the assertion in
        // Sandbox.Read, and a silent one ends with the client's receive timeout.
        while (!(pong && moved))
        {
            var (type, payload) = stream.Read();
            pong |= type == MessageType.Pong && BitConverter.ToInt64(payload, 0) == 42L;
            moved |= type == MessageType.CursorPosition && CursorPositionInput.FromBytes(payload) == new CursorPositionInput(0.5f, 0.25f);
        }

        // The move's normalised 0.5 and 0.25 become 0.5 × 65536 = 32768 and 0.25 × 65536 = 16384,
        // with the pixel position on the screen alongside. The text "é" arrives as its code point
        // 0xE9 in the scan field twice, with flags 0x4 then 0x6, just as the key pair's second
        // entry adds 0x2.
        string[] expected =
        [
            $"mouse flags=0x8001 dx=32768 dy=16384 data=0 x={screen.Width / 2} y={screen.Height / 4}",
            "mouse flags=0x8009", "mouse flags=0x8011", "mouse flags=0x0800 dx=0 dy=0 data=-120",
            "key vk=0x41 scan=0x0000 flags=0x0", "key vk=0x41 scan=0x0000 flags=0x2",
            "key vk=0x00 scan=0x00e9 flags=0x4", "key vk=0x00 scan=0x00e9 flags=0x6",
        ];
        Assert.True(Sandbox.Eventually(() => Sandbox.InputLines().Length == expected.Length));
        // Each expected entry need only be a prefix of its log line, so a line may carry further
        // fields after it.
        Assert.All(expected.Zip(Sandbox.InputLines(), (e, line) => (e, line)), pair => Assert.StartsWith(pair.e, pair.line));
    }
}
