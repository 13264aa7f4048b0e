using System.IO;
using StageLink.Common.Log;

namespace StageLink.Client;

/// <summary>
/// Journal de session du poste de contrôle : événements et une ligne par image reçue, dans
/// stagelink-client-log.txt du dossier de données.
/// </summary>
public sealed class StatsLogger() : LogFile(Path.Combine(AppDataPaths.DataDirectory, "stagelink-client-log.txt"))
{
    public void LogFrame(uint sequence, string codec, int bytes, double mfMs, double convertMs)
        => Write($"FRAME seq={sequence} codec={codec} bytes={bytes} mf={mfMs:0.0}ms convert={convertMs:0.0}ms");
}
