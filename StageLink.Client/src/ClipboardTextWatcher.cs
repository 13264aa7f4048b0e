using System.Text;

namespace StageLink.Client;

/// <summary>
/// Surveille le texte du presse-papiers local (relevé deux fois par seconde sur le thread de
/// l'interface) et signale chaque nouveau texte copié par TextCopied, en octets UTF-8. Le texte
/// arrivé du serveur est annoncé par NoteRemoteText : sa pose dans le presse-papiers n'est pas
/// renvoyée. Start et Stop s'appellent depuis le thread de l'interface.
/// </summary>
internal sealed class ClipboardTextWatcher : IDisposable
{
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 500 };
    private string? _lastText;
    private string? _remoteText;

    public event EventHandler<byte[]>? TextCopied;

    public ClipboardTextWatcher()
    {
        _timer.Tick += (_, _) => Poll();
    }

    /// <summary>What is on the clipboard at start is taken as already known, not as a new copy.</summary>
    public void Start()
    {
        _lastText = ReadText();
        _timer.Start();
    }

    public void Stop() => _timer.Stop();

    public void NoteRemoteText(string text) => _remoteText = text;

    private void Poll()
    {
        var text = ReadText();
        if (string.IsNullOrEmpty(text) || text == _lastText) return;
        _lastText = text;
        // The text the server just sent comes back here once; it is swallowed, not echoed.
        if (text == _remoteText)
        {
            _remoteText = null;
            return;
        }
        TextCopied?.Invoke(this, Encoding.UTF8.GetBytes(text));
    }

    private static string? ReadText()
    {
        try { return Clipboard.ContainsText() ? Clipboard.GetText() : null; }
        catch { return null; }
    }

    public void Dispose() => _timer.Dispose();
}
