/*
 * Runs the video channel against a real StreamingService and ControlServer on two loopback ports,
 * which share one PairingManager and a device paired up front. The constructor wires them the way
 * the Host does. A video connection starts the session, and the session starts and stops the
 * service's active resources. A SettingsChange on the control channel reaches UpdateSettings. The
 * last test drives AdaptiveBitrateController on its own, without any socket.
 */
using StageLink.Common.Protocol;
using StageLink.Server.Encoding;
using StageLink.Server.Net;
using StageLink.Server.Security;

namespace StageLink.Server.Tests;

/// <summary>H4: the video channel as ServerForm joins it (StreamingService whose first channel starts
/// the session, which starts the capture), the Control's settings change, then the adaptive level.</summary>
public sealed class VideoTests : IDisposable
{
    private readonly PairingManager _pairing = new();
    private readonly StreamingService _service;
    private readonly ControlServer _control;
    private readonly SessionCoordinator _session = new();
    private readonly int _videoPort = Sandbox.FreePort();
    private readonly int _controlPort = Sandbox.FreePort();
    /// <summary>
    /// Paired before either server starts, so the first VideoAuth or PairingHello from this device
    /// is approved.
    /// </summary>
    private readonly (Guid Id, byte[] Key) _device;

    public VideoTests()
    {
        _device = Sandbox.Pair(_pairing);
        _service = new StreamingService(_videoPort, "test", _pairing, 15, 4_000_000);
        _control = new ControlServer(_controlPort, _pairing);
        _service.ClientConnected += (_, _) => _session.ChannelConnected("video");
        _service.ClientDisconnected += (_, _) => _session.ChannelDisconnected("video");
        _session.SessionStarted += (_, _) => _service.StartActiveResources();
        _session.SessionEnded += (_, _) => _service.StopActiveResources();
        _control.SettingsChanged += (_, s) => _service.UpdateSettings(s.Fps, s.BitrateBps);
        _service.Start();
        _control.Start();
    }

    public void Dispose()
    {
        _control.Dispose();
        _service.Dispose();
        _pairing.Dispose();
    }

    /// <summary>
    /// Sends the auth and returns at once without reading a reply, so the caller's first read is
    /// whatever the service sends next.
    /// </summary>
    private Stream OpenVideo(TcpClient client)
    {
        var stream = client.GetStream();
        stream.Write(MessageType.VideoAuth, new VideoAuth(_device.Id, _device.Key).ToBytes());
        return stream;
    }

    [Fact]
    public void APairedClientGetsTheFormatThenJpegFramesOfTheScreen()
    {
        using var client = Sandbox.Connect(_videoPort);
        var stream = OpenVideo(client);

        var screen = Screen.PrimaryScreen.Bounds;
        // ReadUntil skips anything sent ahead of the format, but the message right after the
        // format must already be a frame.
        Assert.Equal(new VideoFormatInfo(screen.Width, screen.Height), VideoFormatInfo.FromBytes(stream.ReadUntil(MessageType.VideoFormatInfo)));
        var (type, jpeg) = stream.Read();
        Assert.Equal(MessageType.VideoFrameJpeg, type);
        using (var image = Image.FromStream(new MemoryStream(jpeg)))
        {
            Assert.Equal(screen.Size, image.Size);
        }
        // Each frame is followed by its capture time, in UTC ticks.
        var (stampType, stamp) = stream.Read();
        Assert.Equal(MessageType.FrameTimestamp, stampType);
        // Read as DateTime ticks, the stamp must fall within the last minute.
        Assert.InRange(new DateTime(BitConverter.ToInt64(stamp, 0)), DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);

        var stats = _service.GetStats();
        Assert.Equal("JPEG", stats.EncoderLabel);
        Assert.True(stats.FramesSent > 0);
        // The log line can appear after the frame has been received, so it is polled rather than
        // read once.
        Assert.True(Sandbox.Eventually(() => ReadShared(_service.LogFilePath).Contains("FRAME seq=")));
    }

    [Fact]
    public void AnUnpairedClientGetsNothing()
    {
        using var client = Sandbox.Connect(_videoPort);
        // A freshly generated id matches no paired device.
        client.GetStream().Write(MessageType.VideoAuth, new VideoAuth(Guid.NewGuid(), new byte[32]).ToBytes());
        Assert.True(client.Closes());
        // The session stays inactive, so the rejected connection never counted as a video channel.
        Assert.False(_session.IsActive);
    }

    [Fact]
    public void TheControlsSettingsRestartTheEncoderAndStalledCapturesAreResentAsKeepAlives()
    {
        using var video = Sandbox.Connect(_videoPort);
        var stream = OpenVideo(video);
        // Waits for the first frame so that the settings change lands on a running encoder.
        stream.ReadUntil(MessageType.VideoFrameJpeg);

        using var control = Sandbox.Connect(_controlPort);
        var controlStream = control.GetStream();
        controlStream.Write(MessageType.PairingHello, new PairingHello(_device.Id, _device.Key, "x").ToBytes());
        Assert.Equal(PairingStatus.Approved, PairingResult.FromBytes(controlStream.Read().Payload).Status);
        // The values 30 fps and 1_000_000 travel through the control server's SettingsChanged
        // event to UpdateSettings.
        controlStream.Write(MessageType.SettingsChange, new SettingsChangeInput(30, 1_000_000).ToBytes());

        // The new encoder announces the format again.
        stream.ReadUntil(MessageType.VideoFormatInfo);
        // At 30 fps a frame is due every 50 ms at the latest; a screen copy takes longer here, so
        // the last frame goes again with its own capture time.
        long previous = 0;
        for (var frames = 0; frames < 200; frames++)
        {
            var stamp = BitConverter.ToInt64(stream.ReadUntil(MessageType.FrameTimestamp), 0);
            // An equal stamp twice in a row is the resent keep-alive frame, and the test ends
            // there with success.
            if (stamp == previous) return;
            previous = stamp;
        }
        Assert.Fail("no keep-alive frame in 200 frames");
    }

    [Fact]
    public void SlowSendsLowerTheLevelAndTimelyOnesRaiseItBack()
    {
        // A ceiling of 20 fps and 4_000_000 bps, with the level starting at 1.0.
        var adaptive = new AdaptiveBitrateController(20, 4_000_000);
        var interval = TimeSpan.FromMilliseconds(50);
        var slow = TimeSpan.FromMilliseconds(80);

        Assert.False(adaptive.RecordSendDuration(slow, interval));
        Assert.False(adaptive.RecordSendDuration(slow, interval));
        // Only the third slow send in a row changes the level: 1.0 becomes 0.75, giving 20 × 0.75
        // = 15 fps and 4_000_000 × 0.75 = 3_000_000.
        Assert.True(adaptive.RecordSendDuration(slow, interval));
        Assert.Equal((0.75, 15, 3_000_000), (adaptive.LevelMultiplier, adaptive.CurrentFps, adaptive.CurrentBitrateBps));

        // A timely send breaks a run of slow ones.
        adaptive.RecordSendDuration(slow, interval);
        adaptive.RecordSendDuration(interval, interval);
        // The timely send resets the count, so this slow send is only the first of a new run and
        // cannot reach three.
        Assert.False(adaptive.RecordSendDuration(slow, interval));

        for (var i = 0; i < 20; i++) adaptive.RecordSendDuration(slow, interval);
        // Twenty more slow sends stop at 0.25 as the floor, which gives 5 fps and 1_000_000.
        Assert.Equal((0.25, 5, 1_000_000), (adaptive.LevelMultiplier, adaptive.CurrentFps, adaptive.CurrentBitrateBps));

        // The user's ceiling stays the base of the level.
        adaptive.UpdateCeiling(10, 2_000_000);
        // At level 0.25 the new bitrate is 2_000_000 × 0.25 = 500_000, while the fps stays at 5
        // rather than 10 × 0.25.
        Assert.Equal((5, 500_000), (adaptive.CurrentFps, adaptive.CurrentBitrateBps));
        var changes = Enumerable.Range(0, 150).Count(_ => adaptive.RecordSendDuration(interval, interval));
        // 150 timely sends raise the level by a single step, from 0.25 to 0.35.
        Assert.Equal(1, changes);
        Assert.Equal(0.35, adaptive.LevelMultiplier);
    }

    private static string ReadShared(string path)
    {
        // FileShare.ReadWrite lets the file open even while another handle has it open for
        // writing.
        using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        return reader.ReadToEnd();
    }
}
