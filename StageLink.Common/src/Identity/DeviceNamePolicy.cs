using System;

namespace StageLink.Common.Identity;

/// <summary>
/// Politique unique du nom d'affichage utilisateur.
/// </summary>
public static class DeviceNamePolicy
{
    /// <summary>
    /// 64 caracteres : borne superieure choisie pour un nom d'affichage de poste (largement
    /// au-dela d'un hostname Windows / nom NetBIOS, sans enlaidir la liste du pairage).
    /// </summary>
    public const int MaxLength = 64;

    /// <summary>Trim + borne. Chaine vide / blanche / null -> null (= repli sur le nom de machine). Jamais d'exception.</summary>
    public static string Normalize(string raw)
    {
        if (raw is null)
        {
            return null;
        }
        var trimmed = raw.Trim();
        if (trimmed.Length == 0)
        {
            return null;
        }
        if (trimmed.Length <= MaxLength)
        {
            return trimmed;
        }
        var length = MaxLength;
        // Cutting at 64 would split a surrogate pair when the 64th char is a high surrogate. In
        // that case 63 chars are kept, dropping the whole pair.
        if (char.IsHighSurrogate(trimmed[length - 1]))
        {
            length--;
        }
        return trimmed.Substring(0, length);
    }

    /// <summary>Nom normalise, ou le repli fourni si le nom stocke est absent ou vide.</summary>
    public static string Resolve(string stored, string fallback)
    {
        // A null stored name returns the fallback as given, without normalizing it. A blank stored
        // name normalizes to null and also falls back.
        var normalized = stored is null ? fallback : Normalize(stored);
        return normalized ?? fallback;
    }
}
