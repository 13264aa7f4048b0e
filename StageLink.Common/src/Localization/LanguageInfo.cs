using System.Globalization;

namespace StageLink.Common.Localization;

/// <summary>Codes and names of supported languages.</summary>
public static class LanguageInfo
{
    // All languages StageLink supports (files in i18n/<code>.json).
    public static readonly Language[] All =
    {
        Language.Fr, Language.En, Language.Es, Language.De, Language.It, Language.PtBr,
    };

    /// <summary>File code of a language.</summary>
    public static string Code(Language lang) => lang switch
    {
        Language.Fr => "fr",
        Language.En => "en",
        Language.Es => "es",
        Language.De => "de",
        Language.It => "it",
        Language.PtBr => "pt-br",
        _ => "en"
    };

    /// <summary>Native name, shown in the menu whatever the current language.</summary>
    public static string NativeName(Language lang) => lang switch
    {
        Language.Fr => "Français",
        Language.En => "English",
        Language.Es => "Español",
        Language.De => "Deutsch",
        Language.It => "Italiano",
        Language.PtBr => "Português (BR)",
        _ => "English"
    };

    /// <summary>Parses a stored preference ("fr", "en", ...) into a language — falls back to French.</summary>
    public static Language FromCode(string? code) => (code ?? "").Trim().ToLowerInvariant() switch
    {
        "fr" => Language.Fr,
        "en" => Language.En,
        "es" => Language.Es,
        "de" => Language.De,
        "it" => Language.It,
        "pt" or "pt-br" or "pt-pt" => Language.PtBr,
        // Unknown code: French.
        _ => Language.Fr
    };

    /// <summary>Detects the language from the system UI culture (falls back to French if unknown).</summary>
    public static Language DetectFromSystem()
    {
        // TwoLetterISOLanguageName is "pt" for every Portuguese culture, which maps to PtBr; any
        // language not listed falls back to French.
        try { return FromCode(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName); } 
        catch { return Language.Fr; }
    }

    /// <summary>The effective language: preference if set, otherwise the system culture.</summary>
    public static Language ResolvePreference(string? preferenceCode) =>
        string.IsNullOrWhiteSpace(preferenceCode) ? DetectFromSystem() : FromCode(preferenceCode);
}

/// <summary>Menu entry for a language; no value means the system language.</summary>
public sealed record LanguageItem(Language? Value)
{
    /// <summary>
    /// Loc.T is used here, so the text follows the current interface language, while language names
    /// stay native.
    /// </summary>
    public override string ToString() =>
        Value.HasValue ? LanguageInfo.NativeName(Value.Value) : Loc.T("lang.system");
}
