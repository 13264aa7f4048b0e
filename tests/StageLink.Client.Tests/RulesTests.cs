/*
 * Unit tests for the Control's building blocks, each one driving a single class directly.
 * QualityPreset's level table is checked alone. PairedServersStore is saved and then reread
 * through fresh Load calls. AudioClient and VideoClient are run against a loopback TcpListener
 * using Sandbox's FreePort, its timed Accept and its framed Read. D3D11Presenter's private texture
 * and device are reached by reflection through Sandbox.Field.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Runtime.InteropServices;
using StageLink.Client.Net;
using StageLink.Client.Rendering;
using StageLink.Client.Security;
using StageLink.Common.Protocol;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace StageLink.Client.Tests;

/// <summary>The rules the Control's jobs rest on: quality levels, kept keys, the video and sound channels' connections, the picture's texture.</summary>
public class RulesTests
{
    [Fact]
    public void QualityLevelsStayWithinWhatTheHostAcceptsAndClampOutsideTheSlider()
    {
        // Levels outside the slider clamp to its ends: -5 resolves like level 1, and 42 like level
        // 10.
        Assert.Equal(QualityPreset.Resolve(1), QualityPreset.Resolve(-5));
        Assert.Equal(QualityPreset.Resolve(10), QualityPreset.Resolve(42));
        // The default level asks for the Host's own default.
        Assert.Equal((15, 4000), QualityPreset.Resolve(new ClientSettings().QualityLevel));
        var previous = (MaxFps: 0, BitrateKbps: 0);
        for (var level = 1; level <= 10; level++)
        {
            var (fps, kbps) = QualityPreset.Resolve(level);
            // Starting from (0, 0), level 1 needs at least 1 fps and 250 kbps. Later levels may
            // keep the same fps but never go above 30, while the bitrate must rise by at least 1
            // kbps each level, up to 20,000.
            Assert.InRange(fps, Math.Max(1, previous.MaxFps), 30);
            Assert.InRange(kbps, Math.Max(250, previous.BitrateKbps + 1), 20_000);
            previous = (fps, kbps);
        }
    }

    [Fact]
    public void PairingKeysAreKeptPerHostAndPort()
    {
        // Thirty-two copies of one byte, so keys built from different bytes compare unequal.
        byte[] Key(byte b) => Enumerable.Repeat(b, 32).ToArray();
        var store = PairedServersStore.Load();
        store.Save("10.0.0.5:8765", Key(1));
        store.Save("10.0.0.5:9765", Key(2));
        // Saving the same host and port again replaces its key: 8765 ends with Key(3), while 9765
        // keeps Key(2).
        store.Save("10.0.0.5:8765", Key(3));

        var reloaded = PairedServersStore.Load();
        Assert.True(reloaded.TryGetKey("10.0.0.5:8765", out var first));
        Assert.True(reloaded.TryGetKey("10.0.0.5:9765", out var second));
        Assert.Equal(Key(3), first);
        Assert.Equal(Key(2), second);
        Assert.False(reloaded.TryGetKey("10.0.0.6:8765", out _));

        // A Control started while the file was held elsewhere keeps the earlier keys when it pairs.
        PairedServersStore unread;
        // FileShare.None keeps the Load inside from reading the file. The handle is closed before
        // Save, so Save can write, and it must merge rather than overwrite with its empty view.
        using (new FileStream(Path.Combine(AppDataPaths.DataDirectory, "stagelink-paired-servers.json"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            unread = PairedServersStore.Load();
        unread.Save("10.0.0.6:8765", Key(4));
        reloaded = PairedServersStore.Load();
        Assert.True(reloaded.TryGetKey("10.0.0.5:9765", out second));
        Assert.Equal(Key(2), second);
        Assert.True(reloaded.TryGetKey("10.0.0.6:8765", out var third));
        Assert.Equal(Key(4), third);
    }

    [Fact]
    public void TheSoundChannelClosesItsConnectionWhenDisposed()
    {
        var host = new TcpListener(IPAddress.Loopback, Sandbox.FreePort());
        host.Start();
        try
        {
            var client = new AudioClient();
            client.Connect("127.0.0.1", ((IPEndPoint)host.LocalEndpoint).Port, Guid.NewGuid(), new byte[32]);
            using var peer = host.Accept();
            Assert.Equal(MessageType.AudioAuth, peer.GetStream().Read().Type);

            client.Dispose();
            // Read returning 0 means the peer reached end of stream, which shows Dispose closed
            // the socket. A silent peer would instead hit Accept's ReceiveTimeout and throw.
            Assert.Equal(0, peer.GetStream().Read(new byte[1], 0, 1));
        }
        finally
        {
            host.Stop();
        }
    }

    [Fact]
    public void ABgraFrameAfterALargerGpuFrameGetsATextureOfItsOwnSize()
    {
        using var presenter = new D3D11Presenter();
        presenter.Initialize(IntPtr.Zero, 8, 8);
        var pixels = Marshal.AllocHGlobal(4 * 4 * 4);
        try
        {
            // A 2x2 frame at a 16-byte stride, read from the same 64-byte buffer that later also
            // serves the 4x4 frame.
            presenter.UpdateFrame(pixels, 2, 2, 16);
            var small = presenter.Field<ID3D11Texture2D>("_frameTexture");
            var decoded = presenter.Field<ID3D11Device>("_device").CreateTexture2D(Format.R8_UNorm, 4, 4);
            // The NV12 frame comes between the two BGRA frames. The 4x4 BGRA frame must still get
            // a new texture instead of keeping the 2x2 one captured as small.
            presenter.UpdateFrameFromNv12Texture(decoded, 0, 4, 4);

            presenter.UpdateFrame(pixels, 4, 4, 16);
            Assert.NotSame(small, presenter.Field<ID3D11Texture2D>("_frameTexture"));
        }
        finally
        {
            Marshal.FreeHGlobal(pixels);
        }
    }

    [Fact]
    public void TheVideoChannelRetriesAFailedConnectAndReconnectsAfterTheHostCloses()
    {
        // Nothing listens on this port yet, so the first attempt fails, which gives Connecting and
        // then ConnectionLost.
        var port = Sandbox.FreePort();
        var statuses = new BlockingCollection<ConnectionStatusEvent>();
        // Each wait is bounded by TimeoutMs, so a missing status fails the test instead of hanging
        // it.
        ConnectionStatusKind Next()
        {
            Assert.True(statuses.TryTake(out var status, Sandbox.TimeoutMs), "no status");
            return status.Kind;
        }
        using var client = new VideoClient();
        client.StatusChanged += (_, status) => statuses.Add(status);

        client.Connect("127.0.0.1", port, Guid.NewGuid(), new byte[32]);
        Assert.Equal(ConnectionStatusKind.Connecting, Next());
        Assert.Equal(ConnectionStatusKind.ConnectionLost, Next());

        var host = new TcpListener(IPAddress.Loopback, port);
        host.Start();
        try
        {
            // Disposing the first connection closes it from the Host's side, which gives
            // ClosedByServer. The second Accept then proves the client retried.
            using (var first = host.Accept())
            {
                Assert.Equal(MessageType.VideoAuth, first.GetStream().Read().Type);
            }
            Assert.Equal(
                [ConnectionStatusKind.Connecting, ConnectionStatusKind.Connected, ConnectionStatusKind.ClosedByServer],
                new[] { Next(), Next(), Next() });
            using var second = host.Accept();
            Assert.Equal(MessageType.VideoAuth, second.GetStream().Read().Type);

            client.Disconnect();
            ConnectionStatusKind last;
            // A retry can race the Disconnect, so leftover Connecting and Connected statuses are
            // skipped until the final one.
            do last = Next(); while (last is ConnectionStatusKind.Connecting or ConnectionStatusKind.Connected);
            Assert.Equal(ConnectionStatusKind.UserDisconnected, last);
        }
        finally
        {
            host.Stop();
        }
    }
}
