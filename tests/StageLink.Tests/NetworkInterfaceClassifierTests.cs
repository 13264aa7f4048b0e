/*
 * Gives adapter names, descriptions and types to the classifier and checks the category each gets,
 * then checks how an IPv4 address refines a category.
 */
using System.Net.NetworkInformation;
using StageLink.Common.Network;
using static StageLink.Common.Network.NetworkAdapterCategory;

namespace StageLink.Tests;

/// <summary>Which adapter a Host or Control shows first: the classifier's order of rules.</summary>
public class NetworkInterfaceClassifierTests
{
    /// <summary>
    /// The rows show the order of the rules. Loopback and tunnel types and Hyper-V virtual adapters
    /// are excluded whatever their name. The Wi-Fi Direct virtual adapter is a hotspot despite its
    /// wireless type, and a name such as Wi-Fi or USB Ethernet outweighs the reported type.
    /// </summary>
    [Theory]
    [InlineData("Ethernet", "Realtek PCIe GbE", NetworkInterfaceType.Loopback, Excluded)]
    [InlineData("Ethernet", "VPN", NetworkInterfaceType.Tunnel, Excluded)]
    [InlineData("vEthernet (WSL)", "Hyper-V Virtual Ethernet Adapter", NetworkInterfaceType.Ethernet, Excluded)]
    [InlineData("Connexion au réseau local* 2", "Microsoft Wi-Fi Direct Virtual Adapter", NetworkInterfaceType.Wireless80211, Hotspot)]
    [InlineData("Adapter 3", "", NetworkInterfaceType.Wireless80211, WiFi)]
    [InlineData("Wi-Fi", "Intel AX201", NetworkInterfaceType.Ethernet, WiFi)]
    [InlineData("eth0", "", NetworkInterfaceType.GigabitEthernet, Ethernet)]
    [InlineData("USB Ethernet", "", NetworkInterfaceType.Unknown, Ethernet)]
    [InlineData("Cellular", "Modem", NetworkInterfaceType.Ppp, Other)]
    public void Classifies(string name, string description, NetworkInterfaceType type, NetworkAdapterCategory expected) =>
        Assert.Equal(expected, NetworkInterfaceClassifier.Classify(name, description, type));

    /// <summary>
    /// A 192.168.137.x address turns WiFi or Other into Hotspot but leaves Ethernet alone, and a
    /// null address changes nothing.
    /// </summary>
    [Theory]
    [InlineData(WiFi, "192.168.137.1", Hotspot)]
    [InlineData(Other, "192.168.137.20", Hotspot)]
    [InlineData(Ethernet, "192.168.137.1", Ethernet)]
    [InlineData(WiFi, "192.168.1.20", WiFi)]
    [InlineData(WiFi, null, WiFi)]
    public void RefinesWithWindowsHotspotAddress(NetworkAdapterCategory category, string? ipv4, NetworkAdapterCategory expected) =>
        Assert.Equal(expected, NetworkInterfaceClassifier.RefineWithAddress(category, ipv4));
}
