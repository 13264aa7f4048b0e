using System.Net;

namespace StageLink.Client.Core;

/// <summary>
/// A server that answered discovery: its name, the address the reply came from and its video port.
/// </summary>
public sealed record DiscoveredServer(string Name, IPAddress Address, int VideoPort)
{
    /// <summary>Shown as is in the list of servers found.</summary>
    public override string ToString() => $"{Name} ({Address}:{VideoPort})";
}
