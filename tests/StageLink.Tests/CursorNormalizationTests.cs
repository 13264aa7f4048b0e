using StageLink.Common.Geometry;

namespace StageLink.Tests;

/// <summary>The cursor position the Host sends, relative to the captured area.</summary>
public class CursorNormalizationTests
{
    [Fact]
    public void NormalizesAgainstPrimaryOriginWithoutClamping()
    {
        // Primary monitor at (1920, -1080); the cursor sits left of it and below its middle.
        var (x, y) = CursorNormalization.ToNormalized(1820, 540, 1920, -1080, 1920, 1080)!.Value;
        Assert.Equal(-0.052083, x, 5);
        Assert.Equal(1.5, y, 5);
    }

    [Theory]
    [InlineData(0, 1080)]
    [InlineData(1920, -1)]
    public void InvalidCaptureSizeGivesNull(int width, int height) =>
        Assert.Null(CursorNormalization.ToNormalized(10, 10, 0, 0, width, height));

    [Fact]
    public void PositionChangedOnEitherAxis()
    {
        Assert.False(CursorNormalization.PositionChanged(5, 6, 5, 6));
        Assert.True(CursorNormalization.PositionChanged(5, 6, 5, 7));
        Assert.True(CursorNormalization.PositionChanged(5, 6, 4, 6));
    }
}
