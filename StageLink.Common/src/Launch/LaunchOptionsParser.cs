using System;

namespace StageLink.Common.Launch;

/// <summary>
/// Analyse manuelle des arguments de lancement (pas de librairie tierce) : --role (+ alias historiques).
/// Strict : option inconnue, valeur invalide, duplication -> refus explicite (helps, jamais d'exception).
/// </summary>
public static class LaunchOptionsParser
{
    private const string RoleFlag = "--role";

    public static LaunchParseResult Parse(string[] args)
    {
        // A null array is handled like an empty one, so callers can pass args straight through.
        args ??= Array.Empty<string>();
        if (args.Length == 0)
        {
            return LaunchParseResult.Success(new LaunchOptions(null));
        }

        // Help is checked across all tokens first, so "--help" wins even when other arguments are
        // invalid.
        foreach (var arg in args)
        {
            if (arg is not null && (Eq(arg, "--help") || Eq(arg, "-h")))
            {
                return LaunchParseResult.Help();
            }
        }

        AppRole? role = null;
        var roleSeen = false;

        for (var i = 0; i < args.Length; i++)
        {
            var token = args[i];
            // Empty or blank tokens are refused rather than skipped, so a stray empty quoted
            // argument surfaces as an error.
            if (string.IsNullOrWhiteSpace(token))
            {
                return LaunchParseResult.Usage("Argument vide inattendu. Utilise --help pour la liste des options.");
            }

            // --cle=valeur (le nom avant '=' reste insensible a la casse).
            string name = token, payload = null;
            // The split is at the first '=' only, so "--role=a=b" yields name "--role" and value
            // "a=b".
            var eq = token.IndexOf('=');
            if (eq >= 0)
            {
                name = token.Substring(0, eq);
                payload = token.Substring(eq + 1);
            }

            // Bare values are only legal right after --role, where they are consumed by i++ below;
            // anywhere else they are rejected.
            if (!name.StartsWith("-", StringComparison.Ordinal))
            {
                return LaunchParseResult.Usage($"Argument inattendu : \"{token}\". Utilise --help pour la liste des options.");
            }

            if (Eq(name, RoleFlag))
            {
                // A second --role is refused even if it repeats the same value, in either the "="
                // or the separate-argument form.
                if (roleSeen)
                {
                    return LaunchParseResult.Usage("L'option --role est indiquee plusieurs fois.");
                }

                roleSeen = true;
                // "--role" vide explicite (ex: --role=) est traite comme sans valeur
                // -> Usage roles, jamais d'IndexOutOfRange ni de skip silencieux.
                if (payload is { Length: 0 })
                {
                    payload = null;
                }
                if (payload is null)
                {
                    // Valeur en argument suivant (jamais consommee tant qu'elle ressemble elle-meme a une option).
                    if (i + 1 >= args.Length || LooksLikeOption(args[i + 1]))
                    {
                        return LaunchParseResult.Usage("L'option --role attend une valeur : control ou host.");
                    }

                    payload = args[i + 1];
                    // Skip the consumed value so the loop does not parse it again as an option.
                    i++;
                }

                var value = ParseRoleValue(payload);
                if (value is null)
                {
                    return LaunchParseResult.Usage($"Valeur de --role inconnue : \"{payload}\". Valeurs acceptees : control (alias controller), host (alias allow-control).");
                }

                role = value;
                continue;
            }

            // Any dash-prefixed name other than --role ends parsing here; no options are ignored.
            return LaunchParseResult.Usage($"Option inconnue : \"{name}\". Utilise --help pour la liste des options.");
        }

        return LaunchParseResult.Success(new LaunchOptions(role));
    }

    private static bool Eq(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private static bool LooksLikeOption(string token) => token is not null && token.Length > 1 && token.StartsWith("-", StringComparison.Ordinal);

    /// <summary>
    /// Valeurs canoniques control/host, avec leurs alias historiques (controller, allow-control).
    /// </summary>
    private static AppRole? ParseRoleValue(string value)
    {
        // Surrounding whitespace is dropped, so "--role= host " still resolves to Host.
        var v = value.Trim();
        if (Eq(v, "control") || Eq(v, "controller"))
        {
            return AppRole.Control;
        }

        if (Eq(v, "host") || Eq(v, "allow-control"))
        {
            return AppRole.Host;
        }

        return null;
    }
}
