using System.IO;

namespace StageLink.Client;

/// <summary>
/// Journal de session du poste de contrôle : événements et une ligne par image reçue, dans
/// stagelink-client-log.txt du dossier de données (réécrit à chaque démarrage). Si le fichier ne
/// peut pas être ouvert, rien n'est journalisé et <see cref="FilePath"/> vaut null.
/// </summary>
public sealed class StatsLogger : IDisposable
{
    private readonly object _lock = new();
    private StreamWriter? _writer;

    public string? FilePath { get; }

    public StatsLogger()
    {
        try
        {
            var path = Path.Combine(AppDataPaths.DataDirectory, "stagelink-client-log.txt");
            _writer = new StreamWriter(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
            FilePath = path;
        }
        catch
        {
            _writer = null;
        }
    }

    public void LogEvent(string message) => Write("EVENT " + message);

    public void LogFrame(uint sequence, string codec, int bytes, double mfMs, double convertMs)
        => Write($"FRAME seq={sequence} codec={codec} bytes={bytes} mf={mfMs:0.0}ms convert={convertMs:0.0}ms");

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
