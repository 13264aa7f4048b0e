/*
 * Connects the real ClientForm, through its address fields and Connect button, to a RemoteHost
 * serving a library folder. It then opens the remote file browser and runs the test's steps. A 50
 * ms timer answers Yes to any other visible window. Once the browser is visible, the timer stops
 * and runs the body inside its tick. Any exception the body raises is kept and thrown again after
 * the browse click returns.
 */
using System.Runtime.ExceptionServices;
using StageLink.Common.Localization;
using StageLink.Stubs;

namespace StageLink.Client.Tests;

/// <summary>
/// The Control connected and paired as a user does it (address, Connect, the same-machine
/// question answered yes) with the stand-in of the other host program, then its library browser
/// opened from the connected view's button.
/// </summary>
public class RemoteLibraryTests
{
    private static void WithBrowser(string library, Action<ClientForm, RemoteFileBrowserDialog> body)
    {
        // Reserves a block of ports after port for the RemoteHost's channels.
        var port = Sandbox.FreePort(following: 4);
        using var host = new RemoteHost(library, port);
        host.Start();
        var form = new ClientForm(new ClientSettings());
        Exception? failure = null;
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            // Yes to the same-machine question; then, once the browser is open, the test's steps.
            foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f != form && f is not RemoteFileBrowserDialog && f.Visible).ToList())
                box.DialogResult = DialogResult.Yes;
            // Until the browser is visible, the timer just keeps ticking.
            if (Application.OpenForms.OfType<RemoteFileBrowserDialog>().FirstOrDefault() is not { Visible: true } dialog) return;
            timer.Stop();
            // The exception is caught so it does not leave the tick handler. Close in finally ends
            // the browser even when the body fails.
            try { body(form, dialog); }
            catch (Exception ex) { failure = ex; }
            finally { dialog.Close(); }
        };
        try
        {
            form.Show();
            form.Field<TextBox>("_txtHost").Text = "127.0.0.1";
            form.Field<TextBox>("_txtPort").Text = port.ToString();
            timer.Start();
            form.Field<Button>("_btnConnect").PerformClick();
            Sandbox.PumpUntil(() => form.Field<Panel>("_connectedTopBar").Visible);
            form.Field<Button>("_btnBrowseOverlay").PerformClick();
            // Still enabled means the browse click returned without the browser ever being
            // visible.
            Assert.False(timer.Enabled, "the browser did not open");
            // Throws the body's exception again with its original stack trace.
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        }
        finally
        {
            form.Close();
            form.Dispose();
        }
    }

    /// <summary>
    /// Item texts in list order; folders end with "/".
    /// </summary>
    private static string[] Names(RemoteFileBrowserDialog dialog)
        => dialog.Field<ListView>("_list").Items.Cast<ListViewItem>().Select(i => i.Text).ToArray();

    /// <summary>
    /// Selects the named item and raises item activation on the list. It then waits until the list
    /// shows exactly the expected names.
    /// </summary>
    private static void Open(RemoteFileBrowserDialog dialog, string name, params string[] expected)
    {
        var list = dialog.Field<ListView>("_list");
        list.Items.Cast<ListViewItem>().Single(i => i.Text == name).Selected = true;
        list.Call("OnItemActivate", EventArgs.Empty);
        Sandbox.PumpUntil(() => Names(dialog).SequenceEqual(expected));
    }

    /// <summary>
    /// A name ending in "/" only creates a folder. Any other name becomes a file whose content is
    /// "content of" plus its file name.
    /// </summary>
    private static string Library(params string[] files)
    {
        var root = Path.Combine(Sandbox.Root, "library-" + Guid.NewGuid().ToString("N"));
        foreach (var file in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, file))!);
            if (!file.EndsWith("/")) File.WriteAllText(Path.Combine(root, file), "content of " + Path.GetFileName(file));
        }
        return root;
    }

    [Fact]
    public void TheHostsLibraryIsBrowsedAndTwoFilesArePulledIntoTheClipboard()
    {
        Clipboard.Clear();
        WithBrowser(Library("top.txt", "Films/a.txt", "Films/b.txt", "Films/Courts/c.txt"), (_, dialog) =>
        {
            // Folders are listed before files, and Up is disabled at the library root.
            Sandbox.PumpUntil(() => Names(dialog).SequenceEqual(["Films/", "top.txt"]));
            Assert.False(dialog.Field<Button>("_btnUp").Enabled);
            Open(dialog, "Films/", "Courts/", "a.txt", "b.txt");
            Open(dialog, "Courts/", "c.txt");

            dialog.Field<Button>("_btnUp").PerformClick();
            Sandbox.PumpUntil(() => Names(dialog).SequenceEqual(["Courts/", "a.txt", "b.txt"]));
            // Selects a.txt and b.txt only, leaving the folder out.
            foreach (ListViewItem item in dialog.Field<ListView>("_list").Items) item.Selected = item.Text != "Courts/";
            dialog.Field<Button>("_btnPull").PerformClick();

            Sandbox.PumpUntil(() => Clipboard.ContainsFileDropList() && Clipboard.GetFileDropList().Count == 2);
            var pulled = Clipboard.GetFileDropList().Cast<string>().OrderBy(p => p).ToList();
            Assert.Equal(["a.txt", "b.txt"], pulled.Select(Path.GetFileName));
            // Pulled files land under StageLink-recu in the temp folder.
            Assert.All(pulled, p => Assert.StartsWith(Path.Combine(Path.GetTempPath(), "StageLink-recu"), p));
            // The paths are sorted, so pulled[1] is b.txt.
            Assert.Equal("content of b.txt", File.ReadAllText(pulled[1]));
        });
    }

    [Fact]
    public void AnErrorFromTheHostReachesTheOpenBrowser()
    {
        var library = Library("Gone/", "kept.txt");
        WithBrowser(library, (_, dialog) =>
        {
            Sandbox.PumpUntil(() => Names(dialog).SequenceEqual(["Gone/", "kept.txt"]));
            // The folder is deleted after it was listed. Opening it must then bring the Host's
            // error into the status line while the browser stays open.
            Directory.Delete(Path.Combine(library, "Gone"));
            var list = dialog.Field<ListView>("_list");
            list.Items[0].Selected = true;
            list.Call("OnItemActivate", EventArgs.Empty);
            Sandbox.PumpUntil(() => dialog.Field<Label>("_lblStatus").Text == Loc.T("filetransfer.remotePullInvalidToken"));
            Assert.True(dialog.Visible);
        });
    }
}
