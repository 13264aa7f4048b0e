namespace StageLink.Common.Localization;

/// <summary>
/// Codes de langue utilisés partout (nom d'asset, filename de pack, préférence persistée),
/// alignés sur les codes BCP-47 courants (fr/en/es/de/it/pt-BR).
/// </summary>
public enum Language
{
    /// <summary>
    /// Order and names are shared with assets and the stored preference; keep existing entries
    /// unchanged.
    /// </summary>
    Fr, En, Es, De, It, PtBr,
}
