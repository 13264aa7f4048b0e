using System.IO;

namespace StageLink.Server.Diagnostics;

internal static class StartupLog
{
    // Set to true to write startup traces to stagelink-startup-log.txt.
    private static readonly bool Enabled = false;

    private static readonly StageLink.Common.Platform.StartupLog _log =
        new(Path.Combine(AppDataPaths.DataDirectory, "stagelink-startup-log.txt"), Enabled);

    public static void Mark(string label) => _log.Mark(label);
}
