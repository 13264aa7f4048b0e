namespace StageLink.Integration.Tests;

/// <summary>H8 / C9 between the two main windows: the Host's AudioService (AudioServer) streams what
/// its loopback captures (the stand-in playing <see cref="Sandbox.Sound"/>) to the Control's
/// AudioClient, whose AudioPlayback plays it (the stand-in's output file) until Mute is checked.</summary>
public sealed class AudioTests
{
    [Fact]
    public void TheHostsSoundIsPlayedOnTheControlUntilMuted()
    {
        using var programs = new Programs();
        var start = Sandbox.ReadShared(Sandbox.WaveOut).Length;
        var marker = Sandbox.Sound.Take(512).ToArray();
        programs.Connect();
        Sandbox.Eventually(() => Sandbox.ReadShared(Sandbox.WaveOut).Skip(start).ToArray().AsSpan().IndexOf(marker) >= 0, "the Host's sound played");

        programs.Desk.Run(() => programs.Control.Field<CheckBox>("_chkMuted").Checked = true);
        var muted = Sandbox.ReadShared(Sandbox.WaveOut).Length;
        // 16-bit mono at 8000 Hz: 16,000 bytes a second; a quarter of a second may have been due already.
        Sandbox.Eventually(() => Sandbox.ReadShared(Sandbox.WaveOut).Length >= muted + 16_000, "a second of muted output");
        Assert.All(Sandbox.ReadShared(Sandbox.WaveOut).Skip(muted + 4000), b => Assert.Equal(0, b));
    }
}
