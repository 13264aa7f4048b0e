using System.Globalization;
using System.Text.Json.Serialization;

namespace StageLink.Server.Security;

/// <summary>
/// Fichier de licence (stagelink.stagelicense, JSON) delivre par le serveur de licence pour une
/// empreinte machine ; <see cref="Signature"/> est la signature RSA de <see cref="CanonicalPayload"/>.
/// </summary>
public sealed class LicenseFile
{
    public string LicenseId { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public string CustomerEmail { get; set; } = "";
    public string MachineFingerprint { get; set; } = "";
    public DateTime IssuedUtc { get; set; }
    public string Signature { get; set; } = "";

    /// <summary>The signed text: one field a line, LF only, the date in round-trip form.</summary>
    [JsonIgnore]
    public string CanonicalPayload => string.Join("\n",
        LicenseId, CustomerName, CustomerEmail, MachineFingerprint,
        IssuedUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
}
