using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace StageLink.Server.Security;

/// <summary>
/// Ping vers le serveur de licence : sert à la fois de preuve de contact anti-tricherie
/// horloge (<see cref="LicenseCheckState"/>) et de canal de remontée des réglages de
/// démo/révocation côté serveur (appelé par <see cref="LicenseManager"/>). Le ping porte
/// aussi la version de l'appli.
/// Tous les appels sont silencieux sur erreur réseau : l'app doit rester utilisable
/// hors-ligne, le ping suivant retentera de toute façon plus tard.
/// </summary>
internal static class LicensePingClient
{
    private const string PingUrl = "https://licensing.example/api/stagelink_ping.php";

    /// <summary>
    /// One shared HttpClient for every ping; the 10 second timeout bounds how long a failed ping
    /// can hang before it is swallowed.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Etat du dernier ping tente, lisible depuis l'onglet Securite (affiche dans le
    /// diagnostic du mode demo) : permet de distinguer "aucun ping n'est jamais parti"
    /// (appli cassee/hors-ligne) de "le serveur refuse ou ne repond pas".
    /// </summary>
    public static string LastStatus { get; private set; } = "Aucun ping tente pour l'instant.";

    public sealed record PingResult(
        bool Revoked,
        int DemoTrialDays,
        int DemoSessionLimitMinutes,
        string DemoNagMessage,
        int DemoMaxSessions,
        string DemoMaxSessionsCountMode);

    public static async Task<PingResult?> TryPingAsync(
        string machineFingerprint, string licenseId, string customerName, string customerEmail, string appVersion)
    {
        // Local time, only used for the status text shown to the user.
        var now = DateTime.Now.ToString("HH:mm:ss");
        try
        {
            var payload = new
            {
                machineFingerprint,
                licenseId,
                customerName,
                customerEmail,
                appVersion
            };
            using var response = await Http.PostAsJsonAsync(PingUrl, payload).ConfigureAwait(false);
            // A non-success status is reported with its code and returns null without throwing.
            if (!response.IsSuccessStatusCode)
            {
                LastStatus = $"Echec a {now} : HTTP {(int)response.StatusCode} ({PingUrl}).";
                return null;
            }
            var dto = await response.Content.ReadFromJsonAsync<PingResponseDto>(JsonOptions).ConfigureAwait(false);
            // Ok must be true and the demo block present; otherwise nothing from the answer is
            // applied.
            if (dto is not { Ok: true, Demo: not null })
            {
                LastStatus = $"Echec a {now} : reponse serveur invalide ou incomplete.";
                return null;
            }
            LastStatus = $"Reussi a {now}" + (dto.Revoked ? " (revoque a distance)." : ".");
            return new PingResult(
                dto.Revoked,
                dto.Demo.TrialDays,
                dto.Demo.SessionLimitMinutes,
                dto.Demo.NagMessage,
                dto.Demo.MaxSessions,
                string.IsNullOrWhiteSpace(dto.Demo.MaxSessionsCountMode) ? "afterTrial" : dto.Demo.MaxSessionsCountMode);
        }
        catch (Exception e)
        {
            LastStatus = $"Echec a {now} : {e.GetType().Name} - {e.Message}";
            return null;
        }
    }

    private sealed class PingResponseDto
    {
        public bool Ok { get; set; }
        public bool Revoked { get; set; }
        public PingDemoDto? Demo { get; set; }
    }

    private sealed class PingDemoDto
    {
        public int TrialDays { get; set; }
        public int SessionLimitMinutes { get; set; }
        public string NagMessage { get; set; } = "";
        public int MaxSessions { get; set; }
        /// <summary>
        /// This default applies when the field is absent from the JSON; an explicit null or blank
        /// is handled when the result is built.
        /// </summary>
        public string MaxSessionsCountMode { get; set; } = "afterTrial";
    }
}
