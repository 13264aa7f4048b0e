namespace StageLink.Common.Launch;

/// <summary>
/// Resultat du parsing CLI. Types distincts IsSuccess/IsHelp/ErrorMessage pour ne jamais confondre
/// un --help (sortie propre) avec une erreur d'usage (sortie 2 + rappel des roles valides).
/// </summary>
public sealed class LaunchParseResult
{
    private LaunchParseResult(LaunchOptions options, string errorMessage, bool isHelp)
    {
        Options = options;
        ErrorMessage = errorMessage;
        IsHelp = isHelp;
    }

    public LaunchOptions Options { get; }
    public string ErrorMessage { get; }
    public bool IsHelp { get; }
    /// <summary>
    /// Exactly one state holds: success needs non-null options, no message and no help flag.
    /// Success(null) would count as not successful.
    /// </summary>
    public bool IsSuccess => Options is not null && ErrorMessage is null && !IsHelp;

    public static LaunchParseResult Success(LaunchOptions options) => new(options, null, false);
    public static LaunchParseResult Usage(string message) => new(null, message, false);
    public static LaunchParseResult Help() => new(null, null, true);
}
