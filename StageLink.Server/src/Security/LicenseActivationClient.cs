using System.Net.Http.Json;
using System.Text.Json;

namespace StageLink.Server.Security;

/// <summary>
/// Activation par courriel aupres du serveur de licence : demande d'un code envoye a l'adresse
/// d'achat, puis confirmation du code pour cette empreinte machine (avec, s'il y a plusieurs
/// licences, celle choisie). La licence elle-meme est ensuite recuperee par
/// <see cref="LicenseFetchClient"/> avec le jeton dont le hache est transmis ici.
/// </summary>
internal static class LicenseActivationClient
{
    private const string RequestUrl = "https://www.licensing.example/api/stagelink_activation_request.php";
    private const string ConfirmUrl = "https://www.licensing.example/api/stagelink_activation_confirm.php";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    public enum ActivationStatus { Activated, Choose, Error }

    public sealed record RequestCodeResult(bool Ok, string? ErrorCode);

    public sealed record LicenseChoice(string LicenseId, string Origin, string PurchasedAt, int DevicesUsed, int DevicesMax, bool AlreadyThisDevice);

    public sealed record ActivationResult(ActivationStatus Status, List<LicenseChoice>? Licenses, string? ErrorCode, int? MaxDevices);

    private sealed class ResponseDto
    {
        public bool Ok { get; set; }
        public string? Status { get; set; }
        public string? Error { get; set; }
        public int? MaxDevices { get; set; }
        public List<LicenseChoice>? Licenses { get; set; }
    }

    public static async Task<RequestCodeResult> RequestCodeAsync(string email, string language, CancellationToken ct)
    {
        var answer = await PostAsync(RequestUrl, new { email, language }, ct).ConfigureAwait(false);
        return new RequestCodeResult(answer is { Ok: true }, answer is { Ok: true } ? null : answer?.Error);
    }

    public static async Task<ActivationResult> ConfirmAsync(
        string email, string code, string machineFingerprint, string? licenseId, string fetchTokenHash, CancellationToken ct)
    {
        var answer = await PostAsync(ConfirmUrl, new { email, code, machineFingerprint, licenseId, fetchTokenHash }, ct).ConfigureAwait(false);
        if (answer is not { Ok: true })
            return new ActivationResult(ActivationStatus.Error, null, answer?.Error, answer?.MaxDevices);
        return answer.Status == "choose"
            ? new ActivationResult(ActivationStatus.Choose, answer.Licenses, null, null)
            : new ActivationResult(ActivationStatus.Activated, null, null, null);
    }

    /// <summary>The parsed answer, or null when the server cannot be reached or answers no JSON.</summary>
    private static async Task<ResponseDto?> PostAsync(string url, object payload, CancellationToken ct)
    {
        try
        {
            using var response = await Http.PostAsJsonAsync(url, payload, ct).ConfigureAwait(false);
            var dto = await response.Content.ReadFromJsonAsync<ResponseDto>(JsonOptions, ct).ConfigureAwait(false);
            return response.IsSuccessStatusCode || dto?.Error is not null ? dto : null;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch
        {
            return null;
        }
    }
}
