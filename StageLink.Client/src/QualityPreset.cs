namespace StageLink.Client;

/// <summary>
/// Quality slider level (1 to 10) to the frame-rate and bitrate ceiling asked of the server. The
/// values stay inside what the server accepts (1-30 fps, 250-20,000 kbit/s); level 5 is the
/// server's own default of 15 fps at 4 Mbit/s.
/// </summary>
public static class QualityPreset
{
    public const int MinLevel = 1;
    public const int MaxLevel = 10;
    public const int DefaultLevel = 5;

    private static readonly (int Fps, int BitrateKbps)[] Levels =
    [
        (5, 500), (8, 1000), (10, 1500), (12, 2500), (15, 4000),
        (20, 6000), (24, 8000), (30, 10000), (30, 15000), (30, 20000),
    ];

    /// <summary>A level outside 1-10 is clamped to the nearest end.</summary>
    public static (int MaxFps, int BitrateKbps) Resolve(int level)
        => Levels[Math.Clamp(level, MinLevel, MaxLevel) - 1];
}
