using System.Diagnostics;

namespace StageLink.Common.Platform;

/// <summary>
/// Chronomètre de démarrage : chaque étape écrite dans un fichier avec le temps écoulé depuis la
/// création — pour repérer ce qui ralentit le démarrage. Sans effet si désactivé.
/// </summary>
public sealed class StartupLog
{
    private readonly bool _enabled;
    private readonly string _filePath;
    private readonly Stopwatch _stopwatch;

    public StartupLog(string filePath, bool enabled)
    {
        _filePath = filePath;
        _enabled = enabled;
        if (_enabled)
        {
            // The log is cleared only when enabled, so each run starts a fresh file; a failed
            // delete just means appending to the old one.
            try { File.Delete(_filePath); } catch { }
        }
        // Times are measured from construction, so create the log as early as possible.
        _stopwatch = Stopwatch.StartNew();
    }

    public void Mark(string label)
    {
        if (!_enabled) return;
        // Write errors are swallowed so timing never breaks startup.
        try { File.AppendAllText(_filePath, $"{_stopwatch.ElapsedMilliseconds,6} ms - {label}{Environment.NewLine}"); }
        catch { }
    }
}
