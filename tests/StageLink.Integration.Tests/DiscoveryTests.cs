using System.Net;
using System.Net.NetworkInformation;
using StageLink.Client.Core;
using StageLink.Server;

namespace StageLink.Integration.Tests;

/// <summary>H2 / C2 between the two main windows: the Control's Discover (DiscoveryClient) finds the
/// Host's DiscoveryResponder and picking it fills the address and port. The search broadcasts on
/// every local subnet and sweeps it, so it runs only inside the private namespace of tests/run.</summary>
public sealed class DiscoveryTests
{
    [Fact]
    public void DiscoverListsTheHostAndPickingItFillsItsAddressAndPort()
    {
        var addresses = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address)
            .Where(a => a.AddressFamily == AddressFamily.InterNetwork).ToList();
        Assert.True(addresses.Count > 0 && addresses.All(a => a.ToString().StartsWith("10.77.0.")), "run inside tests/netns-run (tests/run does): the search must not leave it");

        using var programs = new Programs(settings: new ServerSettings { DeviceName = "Régie plateau" });
        programs.Desk.Run(() => programs.Control.Field<Button>("_btnDiscover").PerformClick());
        var list = programs.Control.Field<ComboBox>("_cmbDiscovered");
        Sandbox.Eventually(() => programs.Desk.Run(() => list.Visible), "the list of Hosts found");

        var found = programs.Desk.Run(() => list.Items.Cast<DiscoveredServer>().ToArray());
        var host = Assert.Single(found);
        Assert.Equal(("Régie plateau", 8765), (host.Name, host.VideoPort));
        Assert.Contains(host.Address, addresses);
        Assert.Equal((host.Address.ToString(), "8765"), programs.Desk.Run(() => (programs.Control.Field<TextBox>("_txtHost").Text, programs.Control.Field<TextBox>("_txtPort").Text)));
    }
}
