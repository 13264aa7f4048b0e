/*
 * Opens the Host's main window on the shared UI thread and checks it through the texts of all its
 * controls, found recursively. Tests reach its services on fixed ports: 8765 takes VideoAuth, 8766
 * PairingHello and 8767 file transfers. Each test starts with no demo-state file and no recorded
 * message boxes, so trial counts start fresh. PairedDevice stores an authorization before the form
 * is opened.
 */
using System.Reflection;
using StageLink.Common.Localization;
using StageLink.Common.Protocol;
using StageLink.Server.Security;

namespace StageLink.Server.Tests;

/// <summary>
/// The Host as a user runs it: Program's arguments (H1) and the main window with its services on the
/// program's own ports (8765 to 8769), in the trial (H1, H9), pasting a received batch (H7). The
/// window's first licence ping fails at once here (no route): the offline path.
/// </summary>
public sealed class FormTests : IDisposable
{
    private readonly UiThread _ui = UiThread.Shared;
    /// <summary>
    /// The trial's saved state. Deleting it before and after each test resets session counts.
    /// </summary>
    private readonly string _demoFile = Path.Combine(Sandbox.DataDirectory, "demo-state.dat");

    public FormTests()
    {
        File.Delete(_demoFile);
        // Afterwards, Boxes holds only the message boxes shown by this test.
        _ui.ClearBoxes();
    }

    public void Dispose() => File.Delete(_demoFile);

    private ServerForm Open(ServerSettings settings)
    {
        return _ui.Run(() =>
        {
            // Created and shown on the UI thread; Close runs on the same thread.
            var form = new ServerForm(settings);
            form.Show();
            return form;
        });
    }

    private void Close(ServerForm form) => _ui.Run(form.Close);

    private string[] Texts(Control root) => _ui.Run(() => All(root).Select(c => c.Text).ToArray());

    /// <summary>
    /// Walks depth-first, listing each control before its children.
    /// </summary>
    private static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    private static (Guid Id, byte[] Key) PairedDevice()
    {
        var id = Guid.NewGuid();
        // Key bytes 0 to 31.
        var key = Enumerable.Range(0, 32).Select(i => (byte)i).ToArray();
        new PairingStore().Authorize(id, key, "régie");
        return (id, key);
    }

    [Fact]
    public void HelpIsShownAndMainReturns()
    {
        // Program is not public, so it is found by name through the form's assembly.
        var main = typeof(ServerForm).Assembly.GetType("StageLink.Server.Program")!.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!;
        // Main runs on the UI thread and returns after the help box, whose title is recorded in
        // Boxes.
        _ui.Run(() => main.Invoke(null, [new[] { "--help" }]));
        Assert.Equal([Loc.T("msgTitle")], _ui.Boxes);
    }

    [Fact]
    public void TheMainWindowShowsTheTrialAndANewPairingCode()
    {
        var form = Open(new ServerSettings());
        try
        {
            var texts = Texts(form);
            // With default settings, the trial is expected to show 30 days.
            Assert.Contains(Loc.F("license.demoActive", 30), texts);
            Assert.Contains(Loc.T("pairing.none"), texts);
            Assert.Contains(Loc.T("status.waiting"), texts);
            Assert.Contains(texts, t => t.StartsWith(Loc.T("ip.prefix").TrimEnd()));
            Assert.Empty(_ui.Boxes);

            _ui.Run(() => All(form).OfType<Button>().Single(b => b.Text == Loc.T("btn.newCode")).PerformClick());
            // A new code shows as a label of exactly six digits.
            Assert.True(Sandbox.Eventually(() => Texts(form).Any(t => System.Text.RegularExpressions.Regex.IsMatch(t, "^[0-9]{6}$"))));

            // A Control that leaves before it is paired leaves the Host waiting.
            using (var unpaired = Sandbox.Connect(8766))
            {
                // A null key asks as a new device. The connection closes right after the reply,
                // and the status must go back to waiting.
                unpaired.GetStream().Write(MessageType.PairingHello, new PairingHello(Guid.NewGuid(), null, "x").ToBytes());
                Assert.Equal(MessageType.PairingResult, unpaired.GetStream().Read().Type);
            }
            Assert.Contains(Loc.T("status.waiting"), Texts(form));
        }
        finally
        {
            Close(form);
        }
    }

    [Fact]
    public void AReceivedBatchIsPastedWithCtrlV()
    {
        var device = PairedDevice();
        var form = Open(new ServerSettings());
        try
        {
            // Deleted so that only this test's key events are counted.
            File.Delete(Sandbox.InputLog);
            Assert.Empty(_ui.Boxes);
            // un.txt announces one more file, and deux.txt, with 0, closes the batch, which
            // triggers the paste.
            foreach (var (name, remaining) in new[] { ("un.txt", 1), ("deux.txt", 0) })
            {
                using var client = Sandbox.Connect(8767);
                var stream = client.GetStream();
                stream.Write(MessageType.FileTransferAuth, new FileTransferAuth(device.Id, device.Key).ToBytes());
                stream.Write(MessageType.FileTransferOffer, new FileTransferOffer(name, 3, remaining).ToBytes());
                stream.Write(new byte[] { 1, 2, 3 }, 0, 3);
                Assert.True(FileTransferResult.FromBytes(stream.Read().Payload).Accepted);
            }

            // Per Windows virtual-key codes, the four lines read Control down, V down, V up,
            // Control up, where 0x2 marks a key release.
            Assert.True(Sandbox.Eventually(() => Sandbox.InputLines().Length == 4));
            Assert.Equal(
                ["key vk=0x11 scan=0x0000 flags=0x0", "key vk=0x56 scan=0x0000 flags=0x0", "key vk=0x56 scan=0x0000 flags=0x2", "key vk=0x11 scan=0x0000 flags=0x2"],
                Sandbox.InputLines());
            // The clipboard holds both files of the batch, in the order they were received.
            var pasted = _ui.Run(() => Clipboard.GetFileDropList().Cast<string>().Select(Path.GetFileName).ToArray());
            Assert.Equal(["un.txt", "deux.txt"], pasted);
            // The status names the last file with the device's stored name, plus a hash text.
            Assert.Contains(Texts(form), t => t.Contains("deux.txt (régie)") && t.Contains("5289df737df57326fcdd22597afb1fac"));
        }
        finally
        {
            Close(form);
        }
    }

    [Theory]
    [InlineData(0, 0, "afterTrial")]      // trial over, sessions limited to 0 minutes: cut at the next tick
    [InlineData(30, 1, "sinceInstall")]   // the session cap reached by this very session
    public void TheTrialCutsTheVideoSession(int trialDays, int maxSessions, string countMode)
    {
        var device = PairedDevice();
        // In both cases a session may last 0 minutes; the cases differ only in trial length,
        // session cap and how sessions are counted.
        var settings = new ServerSettings { DemoTrialDays = trialDays, DemoSessionLimitMinutes = 0, DemoMaxSessions = maxSessions, DemoMaxSessionsCountMode = countMode };
        var form = Open(settings);
        try
        {
            using var client = Sandbox.Connect(8765);
            client.GetStream().Write(MessageType.VideoAuth, new VideoAuth(device.Id, device.Key).ToBytes());
            // The session starts and is then cut: the connection closes and the trial box is
            // shown.
            Assert.True(client.Closes());
            Assert.True(Sandbox.Eventually(() => _ui.Boxes.Contains(Loc.T("msgTitle.trial"))));
        }
        finally
        {
            Close(form);
        }

        // With a cap of 0 there is no count to use up, so the restart check does not apply.
        if (maxSessions == 0) return;
        // Restarted with the cap used up, the Host starts no service.
        form = Open(settings);
        try
        {
            Assert.Contains(Loc.T("license.demoExhausted"), Texts(form));
            // Nothing listens on the video port, so the connection attempt throws.
            Assert.Throws<System.Net.Sockets.SocketException>(() => Sandbox.Connect(8765));
        }
        finally
        {
            Close(form);
        }
    }
}
