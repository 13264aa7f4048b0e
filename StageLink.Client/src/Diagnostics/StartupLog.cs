using System.IO;
using StageLink.Client.Core;
using StageLink.Common.Platform;

namespace StageLink.Client.Diagnostics;

internal static class StartupLog
{
    // Poner a true para escribir trazas de arranque en stagelink-startup-log.txt.
    private static readonly bool Enabled = false;
    /// <summary>
    /// With Enabled false the file path is still built, so AppDataPaths is touched even when
    /// nothing is logged.
    /// </summary>
    private static readonly StageLink.Common.Platform.StartupLog _log =
        new(Path.Combine(AppDataPaths.DataDirectory, "stagelink-startup-log.txt"), Enabled);

    /// <summary>
    /// Forwards to the shared logger, which receives the Enabled flag.
    /// </summary>
    public static void Mark(string label) => _log.Mark(label);
}
