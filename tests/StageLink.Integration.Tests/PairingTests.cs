using StageLink.Client.Security;
using StageLink.Common.Localization;
using StageLink.Server.Security;

namespace StageLink.Integration.Tests;

/// <summary>H3 / C3 between the two main windows: the Control's ControlClient pairs with the Host's
/// ControlServer and PairingManager through the code the Host shows, reconnects with its key, and
/// the Host's Revoke cuts it off.</summary>
public sealed class PairingTests
{
    [Fact]
    public void TheCodeShownOnTheHostPairsTheControlWhichReconnectsWithItsKeyUntilRevoked()
    {
        using var programs = new Programs(paired: false);
        var desk = programs.Desk;
        string HostCode() => programs.Host.Field<Label>("_lblPairingCode").Text;
        string Status() => desk.Run(() => programs.Control.Field<Label>("_lblPairingStatus").Text);
        var devices = programs.Host.Field<ListBox>("_lstDevices");
        var dialogs = desk.CodeDialogs;
        desk.Codes.Enqueue(() => HostCode() == "000000" ? "000001" : "000000");
        desk.Codes.Enqueue(HostCode);

        // First connect: the code is asked, a wrong one is refused and asked again, the right one pairs.
        programs.Connect();
        Sandbox.Eventually(() => Status() == Loc.T("pairing.approved"), "approval");
        Assert.Equal(dialogs + 2, desk.CodeDialogs);
        Sandbox.Eventually(() => desk.Run(() => devices.Items.Count) == 1, "the device listed on the Host");
        Assert.True(new PairingStore().TryGetKey(programs.ControlId, out var hostKey));
        Assert.True(PairedServersStore.Load().TryGetKey(Programs.ServerKey, out var controlKey));
        Assert.Equal(hostKey, controlKey);
        Sandbox.Eventually(() => desk.Run(() => programs.Host.Field<Label>("_lblConnectionSummary").Text) == Loc.T("status.connected"), "video and control on the Host");

        // A later connect, after the Control is restarted, needs no code.
        programs.RestartControl();
        programs.Connect();
        Sandbox.Eventually(() => Status() == Loc.T("pairing.approved"), "reconnection");
        Assert.Equal(dialogs + 2, desk.CodeDialogs);

        // Revoke on the Host: the Control's channels are cut and its key no longer opens them, so it
        // is asked for a code again (cancelled here).
        desk.Codes.Enqueue(() => null);
        desk.Run(() =>
        {
            devices.SelectedIndex = 0;
            programs.Host.Field<Button>("_btnRevoke").PerformClick();
        });
        Sandbox.Eventually(() => desk.CodeDialogs == dialogs + 3, "a code asked after the revoke");
        Assert.Empty(new PairingStore().List());
        Sandbox.Eventually(() => Status() == Loc.T("pairing.cancelled"), "the cancelled pairing");
    }
}
