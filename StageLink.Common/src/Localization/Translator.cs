using System.Text.Json;

namespace StageLink.Common.Localization;

/// <summary>Langue active unique. (Chaque processus a son propre Loc statique.)</summary>
public static class Loc
{
    public static Language Current { get; private set; } = Language.Fr;
    /// <summary>
    /// French is loaded when the type is first used, so T works even before Initialize is called.
    /// </summary>
    private static Translator _translator = Translator.Load(AppContext.BaseDirectory, Language.Fr);
    public static void Initialize(string? preferenceCode)
    {
        Current = LanguageInfo.ResolvePreference(preferenceCode);
        // Loc is not synchronized; Initialize is meant to run before other threads read the
        // strings.
        _translator = Translator.Load(AppContext.BaseDirectory, Current);
    }
    public static string T(string key) => _translator.T(key);
    /// <summary>
    /// A translated string with braces that do not match args makes string.Format throw.
    /// </summary>
    public static string F(string key, params object[] args) => string.Format(_translator.T(key), args);
}

/// <summary>Traducteur minimal : dictionnaire JSON plat ; retombe sur le français puis sur la clé.</summary>
public sealed class Translator
{
    private readonly Dictionary<string, string> _strings;
    private readonly Dictionary<string, string>? _fallback;

    private Translator(Dictionary<string, string> strings, Dictionary<string, string>? fallback)
    {
        _strings = strings;
        _fallback = fallback;
    }

    /// <summary>Libellé de la clé, ou la clé elle-même si absente (jamais de planté d'UI).</summary>
    public string T(string key)
    {
        // An empty string counts as missing in the main table; the French fallback returns its
        // value even when it is empty.
        if (_strings.TryGetValue(key, out var t) && t.Length > 0) return t;
        if (_fallback is not null && _fallback.TryGetValue(key, out var f)) return f;
        return key;
    }

    /// <summary>Charge <paramref name="language"/> ; si ce n'est pas français, le français est chargé
    /// en secours (clé absente ailleurs).</summary>
    public static Translator Load(string baseDirectory, Language language)
    {
        var fr = LoadRaw(baseDirectory, Language.Fr);
        // French is always read first, so each load opens two files for any other language.
        return language == Language.Fr ? new Translator(fr, null) : new Translator(LoadRaw(baseDirectory, language), fr);
    }

    private static Dictionary<string, string> LoadRaw(string baseDirectory, Language language)
    {
        try
        {
            var file = Path.Combine(baseDirectory, "i18n", LanguageInfo.Code(language) + ".json");
            // A missing, unreadable or invalid file gives an empty table, and T then returns the
            // keys themselves.
            if (!File.Exists(file)) return new();
            return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) ?? new();
        }
        catch
        {
            return new();
        }
    }
}
