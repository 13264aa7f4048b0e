/*
 * Sorts a network adapter into Excluded, Hotspot, WiFi, Ethernet or Other from its name,
 * description and interface type. Checks run in a fixed order and the first match wins, so
 * exclusion beats every other rule and Hotspot beats WiFi. RefineWithAddress can then promote a
 * WiFi or Other result to Hotspot once an IPv4 address is known.
 */
using System.Net.NetworkInformation;
using static StageLink.Common.Network.NetworkAdapterCategory;

namespace StageLink.Common.Network;

/// <summary>
/// Pure, deterministic classifier: NO reference to NetworkInterface.GetAllNetworkInterfaces
/// (environment-dependent).
/// </summary>
public static class NetworkInterfaceClassifier
{
    /// <summary>
    /// Each entry is lowercase because it is matched as a substring of the lowercased name and
    /// description, and any single hit excludes the adapter.
    /// </summary>
    private static readonly string[] VirtualizationKeywords =
    {
        "hyper-v", "vethernet", "vmware", "vmnet", "virtualbox", "vbox", "oracle vm",
        "docker", "wsl", "npcap", "winpcap", "tap-windows", "tap adapter", "tap-win32",
        "openvpn", "wireguard", "zerotier", "tailscale", "nordvpn", "expressvpn",
        "sangfor", "check point", "pangp", "cisco anyconnect", "forticlient",
        "juniper", "loopback", "km-test", "teredo", "isatap", "6to4",
        "wan miniport", "ras async", "pptp", "l2tp",
    };

    public static NetworkAdapterCategory Classify(string name, string description, NetworkInterfaceType type)
    {
        // Loopback and tunnel types are excluded on type alone, before any text is read.
        if (type == NetworkInterfaceType.Loopback || type == NetworkInterfaceType.Tunnel)
            return Excluded;

        // The space keeps the end of the name and the start of the description from joining into a
        // false keyword match.
        string text = (name + " " + description).ToLowerInvariant();

        // Exclusion runs first, so "Hyper-V Virtual Ethernet Adapter" returns Excluded before the
        // Ethernet rule can see "ethernet".
        foreach (var keyword in VirtualizationKeywords)
        {
            if (text.Contains(keyword))
                return Excluded;
        }

        // Placed before the Wi-Fi rule because "Wi-Fi Direct Virtual Adapter" also contains
        // "wi-fi". "ics " needs its trailing space to match.
        if (text.Contains("wi-fi direct") || text.Contains("wifi direct") ||
            text.Contains("mobile hotspot") || text.Contains("hosted network") ||
            text.Contains("hotspot") || text.Contains("ics "))
        {
            return Hotspot;
        }

        if (type == NetworkInterfaceType.Wireless80211 ||
            text.Contains("wi-fi") || text.Contains("wifi") || text.Contains("wireless") ||
            text.Contains("wlan") || text.Contains("802.11"))
        {
            return WiFi;
        }

        // This is reached only when no Wi-Fi signal matched, so a wireless adapter whose
        // description also contains "ethernet" stays WiFi.
        if (type == NetworkInterfaceType.Ethernet ||
            type == NetworkInterfaceType.GigabitEthernet ||
            type == NetworkInterfaceType.FastEthernetT ||
            type == NetworkInterfaceType.FastEthernetFx ||
            text.Contains("ethernet"))
        {
            return Ethernet;
        }

        return Other;
    }

    /// <summary>
    /// The address 192.168.137.x is the one issued by Windows Hosted Network / ICS on the PC side.
    /// </summary>
    public static bool IsWindowsHotspotIpv4(string? ipv4) =>
        ipv4 is not null && ipv4.StartsWith("192.168.137.", StringComparison.Ordinal);

    public static NetworkAdapterCategory RefineWithAddress(NetworkAdapterCategory category, string? ipv4)
    {
        if ((category == WiFi || category == Other) && IsWindowsHotspotIpv4(ipv4))
            return Hotspot;
        return category;
    }
}
