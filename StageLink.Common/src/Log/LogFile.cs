using System.IO;

namespace StageLink.Common.Log;

/// <summary>
/// Journal texte horodaté d'un programme, réécrit à chaque démarrage : une ligne par événement,
/// et les lignes propres à chaque programme (trames). Si le fichier ne peut pas être ouvert, rien
/// n'est journalisé et <see cref="FilePath"/> vaut null.
/// </summary>
public abstract class LogFile : IDisposable
{
    private readonly object _lock = new();
    private StreamWriter? _writer;

    public string? FilePath { get; }

    protected LogFile(string path)
    {
        try
        {
            _writer = new StreamWriter(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
            FilePath = path;
        }
        catch
        {
            _writer = null;
        }
    }

    public void LogEvent(string message) => Write("EVENT " + message);

    protected void Write(string line)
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
