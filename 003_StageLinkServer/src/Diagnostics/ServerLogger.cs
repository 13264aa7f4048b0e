using System.Globalization;
using System.IO;

namespace StageLink.Server.Diagnostics;

/// <summary>
/// Journal du serveur (stagelink-server-log.txt dans le dossier de donnees, recree a chaque
/// demarrage) : une ligne par evenement et une ligne par trame envoyee. Sans effet si le
/// fichier ne peut pas etre ouvert ; <see cref="FilePath"/> vaut alors null.
/// </summary>
public sealed class ServerLogger : IDisposable
{
    private readonly object _lock = new();
    private StreamWriter? _writer;

    public string? FilePath { get; }

    public ServerLogger()
    {
        try
        {
            var path = Path.Combine(AppDataPaths.DataDirectory, "stagelink-server-log.txt");
            _writer = new StreamWriter(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read)) { AutoFlush = true };
            FilePath = path;
        }
        catch
        {
            _writer = null;
        }
    }

    public void LogEvent(string message) => Write("EVENT " + message);

    public void LogFrame(uint sequence, int bytes, double convertMs, double mfMs, double sendMs, double level,
        double captureMs, double captureDeltaMs, int throttleDropped, int dropped,
        double cpuPercent, double memoryMb, double capturedFps, string note)
        => Write(string.Format(CultureInfo.InvariantCulture,
            "FRAME seq={0} bytes={1} convert={2:0.0}ms mf={3:0.0}ms send={4:0.0}ms level={5:0.00} capture={6:0.0}ms delta={7:0.0}ms throttled={8} dropped={9} cpu={10:0.0}% mem={11:0.0}MB fps={12:0.0} {13}",
            sequence, bytes, convertMs, mfMs, sendMs, level, captureMs, captureDeltaMs, throttleDropped, dropped, cpuPercent, memoryMb, capturedFps, note));

    private void Write(string line)
    {
        lock (_lock)
        {
            try { _writer?.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {line}"); }
            catch { }
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            _writer?.Dispose();
            _writer = null;
        }
    }
}
