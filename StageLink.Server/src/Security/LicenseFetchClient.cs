using System.Net.Http.Json;
using System.Text.Json;

namespace StageLink.Server.Security;

/// <summary>
/// Recupere la licence preparee par le serveur apres un achat ou une activation, avec le jeton
/// dont seul le hache a ete transmis. Interroge toutes les 4 s par la fenetre principale.
/// </summary>
internal static class LicenseFetchClient
{
    private const string FetchUrl = "https://www.licensing.example/api/stagelink_license_fetch.php";
    /// <summary>Shorter than the 4 s polling interval, so two polls never overlap.</summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(3) };
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>The licence JSON when ready; Terminal when the server will never deliver it
    /// (unknown or expired token), so polling stops.</summary>
    public sealed record FetchResult(string? LicenseJson, bool Terminal);

    private sealed class ResponseDto
    {
        public bool Ok { get; set; }
        public string? Error { get; set; }
        public JsonElement? License { get; set; }
    }

    public static async Task<FetchResult> TryFetchReadyLicenseJsonAsync(string machineFingerprint, string token)
    {
        try
        {
            using var response = await Http.PostAsJsonAsync(FetchUrl, new { machineFingerprint, token }).ConfigureAwait(false);
            var dto = await response.Content.ReadFromJsonAsync<ResponseDto>(JsonOptions).ConfigureAwait(false);
            if (dto is { Ok: true, License: { } license }) return new FetchResult(license.GetRawText(), false);
            // "pending" means not paid or not activated yet; any other refusal is final.
            return new FetchResult(null, dto?.Error is { } error && error != "pending");
        }
        catch
        {
            // Offline or no JSON answer: try again on the next tick.
            return new FetchResult(null, false);
        }
    }
}
