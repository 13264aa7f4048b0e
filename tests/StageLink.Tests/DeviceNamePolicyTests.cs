using StageLink.Common.Identity;

namespace StageLink.Tests;

/// <summary>The display name a device gives itself in pairing.</summary>
public class DeviceNamePolicyTests
{
    [Theory]
    [InlineData("  Régie son \t", "Régie son")]
    [InlineData(" \t ", null)]
    [InlineData(null, null)]
    public void NormalizeTrimsAndBlanksToNull(string? raw, string? expected) =>
        Assert.Equal(expected, DeviceNamePolicy.Normalize(raw));

    [Fact]
    public void NormalizeCutsAt64WithoutSplittingSurrogatePair()
    {
        Assert.Equal(new string('a', 64), DeviceNamePolicy.Normalize(new string('a', 70)));
        // The 64th char is the high half of 🎬: the whole pair goes.
        Assert.Equal(new string('a', 63), DeviceNamePolicy.Normalize(new string('a', 63) + "\U0001F3AC" + "b"));
    }

    [Theory]
    [InlineData(null, " PC-01 ", " PC-01 ")]
    [InlineData("   ", "PC-01", "PC-01")]
    [InlineData(" Régie ", "PC-01", "Régie")]
    public void ResolveFallsBackWhenNoName(string? stored, string fallback, string expected) =>
        Assert.Equal(expected, DeviceNamePolicy.Resolve(stored, fallback));
}
