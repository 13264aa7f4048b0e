/*
 * Loads a Translator from a throwaway French and English table and checks the fallback chain. It
 * then checks every shipped language file against the French one, along with the code and
 * preference rules that choose a language. Each test instance gets its own temporary folder, which
 * Dispose removes.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using StageLink.Common.Localization;

namespace StageLink.Tests;

/// <summary>The strings a program shows: language, then French, then the key; and which language is picked.</summary>
public sealed class LocalizationTests : IDisposable
{
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "sl-i18n-" + Guid.NewGuid().ToString("N"))).FullName;

    public LocalizationTests()
    {
        Directory.CreateDirectory(Path.Combine(_dir, "i18n"));
        File.WriteAllText(Path.Combine(_dir, "i18n", "fr.json"), "{\"a\": \"A fr\", \"b\": \"B fr\"}");
        // b is present but empty in English, which must count as missing.
        File.WriteAllText(Path.Combine(_dir, "i18n", "en.json"), "{\"a\": \"A en\", \"b\": \"\"}");
    }

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void FallsBackFromLanguageToFrenchToKey()
    {
        var en = Translator.Load(_dir, Language.En);
        Assert.Equal(("A en", "B fr", "missing"), (en.T("a"), en.T("b"), en.T("missing")));
    }

    [Fact]
    public void MissingFilesFallBack()
    {
        // No de.json exists here, so German falls back to French. With no folder at all, the key
        // itself is returned.
        Assert.Equal("A fr", Translator.Load(_dir, Language.De).T("a"));
        Assert.Equal("a", Translator.Load(Path.Combine(_dir, "nowhere"), Language.En).T("a"));
    }

    [Fact]
    public void EveryShippedLanguageHasEachFrenchKeyWithItsPlaceholders()
    {
        static Dictionary<string, string> Read(Language lang) => JsonSerializer.Deserialize<Dictionary<string, string>>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "i18n", LanguageInfo.Code(lang) + ".json")))!;
        // Placeholders are compared as a sorted set of distinct {n} tokens, so a translation may
        // reorder or repeat them.
        static string Placeholders(string text) => string.Join(",", Regex.Matches(text, @"\{\d+\}").Cast<Match>().Select(m => m.Value).Distinct().OrderBy(p => p));
        var french = Read(Language.Fr);
        foreach (var lang in LanguageInfo.All)
        {
            var strings = Read(lang);
            var translator = Translator.Load(AppContext.BaseDirectory, lang);
            foreach (var (key, text) in french)
            {
                Assert.True(strings.TryGetValue(key, out var value) && value.Trim().Length > 0, $"{LanguageInfo.Code(lang)}: {key}");
                // The key is part of each tuple so a failure names it. The translator must return
                // the file's own text, not a fallback.
                Assert.Equal((key, Placeholders(text), value), (key, Placeholders(value!), translator.T(key)));
            }
        }
    }

    [Theory]
    [InlineData(" EN ", Language.En)]
    [InlineData("pt", Language.PtBr)]
    [InlineData("xx", Language.Fr)]
    [InlineData(null, Language.Fr)]
    public void FromCodeFallsBackToFrench(string? code, Language expected) =>
        Assert.Equal(expected, LanguageInfo.FromCode(code));

    /// <summary>
    /// A blank preference falls through to the UI culture, and an unsupported culture such as ja-JP
    /// ends at French.
    /// </summary>
    [Theory]
    [InlineData("en", "de-DE", Language.En)]
    [InlineData(" ", "de-DE", Language.De)]
    [InlineData(null, "ja-JP", Language.Fr)]
    public void PreferenceWinsOverSystemLanguage(string? preference, string uiCulture, Language expected)
    {
        // CurrentUICulture is restored in finally so the change does not leak into other tests on
        // the same thread.
        var saved = CultureInfo.CurrentUICulture;
        try
        {
            CultureInfo.CurrentUICulture = new CultureInfo(uiCulture);
            Assert.Equal(expected, LanguageInfo.ResolvePreference(preference));
        }
        finally { CultureInfo.CurrentUICulture = saved; }
    }
}
