namespace StageLink.Common.Network;

/// <summary>
/// Classification des interfaces réseau pour scorer l'adaptateur principal Controller / Hôte.
/// </summary>
public enum NetworkAdapterCategory
{
    /// <summary>
    /// Consumers score adapters by category; keep Excluded for interfaces that are never
    /// candidates.
    /// </summary>
    Ethernet,
    WiFi,
    Hotspot,
    Other,
    Excluded,
}
