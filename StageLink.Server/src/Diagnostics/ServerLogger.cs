using System.Globalization;
using System.IO;
using StageLink.Common.Log;

namespace StageLink.Server.Diagnostics;

/// <summary>
/// Journal du serveur (stagelink-server-log.txt dans le dossier de donnees) : evenements et une
/// ligne par trame envoyee.
/// </summary>
public sealed class ServerLogger() : LogFile(Path.Combine(AppDataPaths.DataDirectory, "stagelink-server-log.txt"))
{
    /// <summary>
    /// Invariant culture keeps the decimal point a dot whatever the machine's locale. The format
    /// indices must follow the argument order: convert=1.2ms is argument 2.
    /// </summary>
    public void LogFrame(uint sequence, int bytes, double convertMs, double mfMs, double sendMs, double level,
        double captureMs, double captureDeltaMs, int throttleDropped, int dropped,
        double cpuPercent, double memoryMb, double capturedFps, string note)
        => Write(string.Format(CultureInfo.InvariantCulture,
            "FRAME seq={0} bytes={1} convert={2:0.0}ms mf={3:0.0}ms send={4:0.0}ms level={5:0.00} capture={6:0.0}ms delta={7:0.0}ms throttled={8} dropped={9} cpu={10:0.0}% mem={11:0.0}MB fps={12:0.0} {13}",
            sequence, bytes, convertMs, mfMs, sendMs, level, captureMs, captureDeltaMs, throttleDropped, dropped, cpuPercent, memoryMb, capturedFps, note));
}
