using StageLink.Client;
using StageLink.Client.Security;
using StageLink.Server;
using StageLink.Server.Security;

namespace StageLink.Integration.Tests;

/// <summary>
/// The two programs side by side as their Programs start them: the Host's main window (its services
/// on the program's own ports, 8765 to 8769) and the Control's main window, both on the desk's
/// window thread. Unless <paramref name="paired"/> is false, the Control is already paired (its
/// key kept on both sides, as an earlier pairing leaves it), so connecting asks no code.
/// </summary>
internal sealed class Programs : IDisposable
{
    public const string ServerKey = "127.0.0.1:8765";
    public readonly Desk Desk = Desk.Shared;
    public readonly ServerForm Host;
    public ClientForm Control { get; private set; }
    public readonly Guid ControlId = DeviceIdentity.Load().DeviceId;

    public Programs(bool paired = true, ServerSettings? settings = null)
    {
        var store = new PairingStore();
        foreach (var device in store.List()) store.Revoke(device.DeviceId);
        File.Delete(Path.Combine(Sandbox.Root, "data", "Maestro", "StageLink", "Client", "stagelink-paired-servers.json"));
        if (paired)
        {
            var key = Enumerable.Range(0, 32).Select(i => (byte)(i * 3)).ToArray();
            store.Authorize(ControlId, key, "régie");
            PairedServersStore.Load().Save(ServerKey, key);
        }
        while (Desk.Codes.TryDequeue(out _)) { }
        (Host, Control) = Desk.Run(() =>
        {
            var host = new ServerForm(settings ?? new ServerSettings());
            host.Show();
            return (host, StartControl());
        });
    }

    private static ClientForm StartControl()
    {
        var control = new ClientForm(new ClientSettings());
        control.Show();
        return control;
    }

    /// <summary>Closes the Control's window and starts it again, as a user quitting and restarting it.</summary>
    public void RestartControl() => Desk.Run(() =>
    {
        Control.Close();
        Control = StartControl();
    });

    public Control Preview => Control.Field<Control>("_preview");

    /// <summary>Types the Host's address and port and clicks Connect (the same-machine question is answered Yes).</summary>
    public void Connect() => Desk.Run(() =>
    {
        Control.Field<TextBox>("_txtHost").Text = "127.0.0.1";
        Control.Field<TextBox>("_txtPort").Text = "8765";
        Control.Field<Button>("_btnConnect").PerformClick();
    });

    /// <summary>Connects and waits until the Host's screen is shown in the preview.</summary>
    public void ConnectAndWatch()
    {
        Connect();
        Sandbox.Eventually(() => Desk.Run(() => Control.Field<int>("_frameWidth") > 0 && Preview.Visible), "a picture of the Host");
    }

    /// <summary>The top bar's Disconnect of the connected view (its message box is closed).</summary>
    public void Disconnect() => Desk.Run(() => Control.Field<Button>("_btnDisconnectOverlay").PerformClick());

    /// <summary>The centre of the preview, where the Host's picture is, letterboxed or not.</summary>
    public Point PreviewCentre => Desk.Run(() => new Point(Preview.ClientSize.Width / 2, Preview.ClientSize.Height / 2));

    /// <summary>
    /// The stand-in's log without the pointer moves: wherever the display's own pointer rests over
    /// the preview, the Control sends that position too, as it would for a user's hand on the mouse.
    /// </summary>
    public static string[] InputWithoutMoves() => Sandbox.InputLines().Where(l => !l.StartsWith("mouse flags=0x8001 ")).ToArray();

    /// <summary>Asserts that a logged mouse event lands on the middle of the Host's screen (to a pixel of rounding).</summary>
    public static void AtScreenCentre(string line)
    {
        var at = System.Text.RegularExpressions.Regex.Match(line, @" x=(\d+) y=(\d+)$");
        var screen = Screen.PrimaryScreen.Bounds;
        Assert.InRange(int.Parse(at.Groups[1].Value), screen.Width / 2 - 2, screen.Width / 2 + 2);
        Assert.InRange(int.Parse(at.Groups[2].Value), screen.Height / 2 - 2, screen.Height / 2 + 2);
    }

    public void Dispose() => Desk.Run(() =>
    {
        Control.Close();
        Host.Close();
    });
}
