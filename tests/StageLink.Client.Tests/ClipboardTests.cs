using System.Text;

namespace StageLink.Client.Tests;

/// <summary>Clipboard text sync, the Control's side: what is copied here goes out, what the Host sent does not come back.</summary>
public class ClipboardTests
{
    [Fact]
    public void LocalCopiesAreReportedButTextFromTheHostIsNotEchoed()
    {
        using var watcher = new ClipboardTextWatcher();
        var copied = new List<string>();
        watcher.TextCopied += (_, bytes) => copied.Add(Encoding.UTF8.GetString(bytes));
        Clipboard.SetText("there before the session");
        watcher.Start();

        watcher.NoteRemoteText("sent by the host");
        Clipboard.SetText("sent by the host");
        Sandbox.PumpUntil(() => watcher.Field<string?>("_lastText") == "sent by the host");
        Clipboard.SetText("copied here é");
        Sandbox.PumpUntil(() => copied.Count > 0);

        Assert.Equal(["copied here é"], copied);
        watcher.Stop();
    }
}
