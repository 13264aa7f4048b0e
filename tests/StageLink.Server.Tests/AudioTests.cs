using StageLink.Common.Protocol;
using StageLink.Server.Security;

namespace StageLink.Server.Tests;

/// <summary>H8: the audio channel as ServerForm joins it: the paired client's connection starts the
/// session, which starts the loopback capture (the NAudio stand-in playing a WAV file here).</summary>
public sealed class AudioTests : IDisposable
{
    private readonly PairingManager _pairing = new();
    private readonly AudioService _audio;
    private readonly SessionCoordinator _session = new();
    private readonly int _port = Sandbox.FreePort();
    private readonly string _wav = Path.Combine(Sandbox.Root, "loopback.wav");

    public AudioTests()
    {
        _audio = new AudioService(_port, _pairing);
        _audio.ClientConnected += (_, _) => _session.ChannelConnected("audio");
        _audio.ClientDisconnected += (_, _) => _session.ChannelDisconnected("audio");
        _session.SessionStarted += (_, _) => _audio.StartActiveResources();
        _session.SessionEnded += (_, _) => _audio.StopActiveResources();
        _audio.Start();
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("STAGELINK_LOOPBACK_WAV", null);
        _audio.Dispose();
        _pairing.Dispose();
    }

    [Fact]
    public void ThePairedClientGetsTheFormatThenTheSoundPlayingOnTheHost()
    {
        // One second of 16-bit mono at 8000 Hz: a ramp, so the bytes tell where they come from.
        var pcm = Enumerable.Range(0, 16000).Select(i => (byte)(i * 7)).ToArray();
        using (var w = new BinaryWriter(File.Create(_wav)))
        {
            w.Write("RIFF"u8.ToArray()); w.Write(36 + pcm.Length); w.Write("WAVEfmt "u8.ToArray());
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
            w.Write("data"u8.ToArray()); w.Write(pcm.Length); w.Write(pcm);
        }
        Environment.SetEnvironmentVariable("STAGELINK_LOOPBACK_WAV", _wav);
        var device = Sandbox.Pair(_pairing);

        using var client = Sandbox.Connect(_port);
        var stream = client.GetStream();
        stream.Write(MessageType.AudioAuth, new AudioAuth(device.Id, device.Key).ToBytes());

        var (type, format) = stream.Read();
        Assert.Equal(MessageType.AudioFormatInfo, type);
        Assert.Equal(new AudioFormatInfo(8000, 1, 16, false), AudioFormatInfo.FromBytes(format));
        var received = new List<byte>();
        while (received.Count < 4000)
        {
            var (frameType, chunk) = stream.Read();
            Assert.Equal(MessageType.AudioFrame, frameType);
            received.AddRange(chunk);
        }
        Assert.Equal(pcm.Take(4000), received.Take(4000));

        // Revoking the device (ServerForm's Revoke) cuts the channel, which ends the session.
        _audio.DisconnectDevice(device.Id);
        Assert.True(client.Closes());
        Assert.True(Sandbox.Eventually(() => !_session.IsActive));
    }
}
