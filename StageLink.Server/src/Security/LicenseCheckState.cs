namespace StageLink.Server.Security;

/// <summary>
/// Dernier contact reussi avec le serveur de licence pour la licence chargee (fichier
/// license-check.dat, enveloppe par <see cref="TamperEvidentStorage"/>) : au-dela de
/// <see cref="OfflineThresholdDays"/> jours sans contact, la licence passe en lecture seule.
/// </summary>
internal sealed class LicenseCheckState
{
    private static readonly string FilePath = Path.Combine(AppDataPaths.DataDirectory, "license-check.dat");

    public required string LicenseId { get; init; }
    public DateTime LastSuccessfulCheckUtc { get; set; }
    public int OfflineThresholdDays { get; init; } = 14;

    /// <summary>A missing, altered or other licence's state starts a fresh one, stamped now.</summary>
    public static LicenseCheckState LoadOrCreate(string licenseId)
    {
        try
        {
            if (File.Exists(FilePath)
                && TamperEvidentStorage.TryUnwrap<LicenseCheckState>(File.ReadAllText(FilePath)) is { } s
                && s.LicenseId == licenseId)
            {
                return s;
            }
        }
        catch { }
        var fresh = new LicenseCheckState { LicenseId = licenseId, LastSuccessfulCheckUtc = DateTime.UtcNow };
        fresh.Save();
        return fresh;
    }

    public void RecordSuccessfulCheck()
    {
        LastSuccessfulCheckUtc = DateTime.UtcNow;
        Save();
    }

    private void Save()
    {
        try { File.WriteAllText(FilePath, TamperEvidentStorage.Wrap(this)); }
        catch { }
    }
}
