using System;
using System.IO;

namespace StageLink.Server.Security;

/// <summary>
/// Point central d'autorité du statut de licence/démo de la machine courante. Détermine
/// <see cref="Mode"/> au démarrage : licencié sain, licencié bloqué en lecture seule,
/// mode démo (avec / sans session limitée dans le temps, selon la date de début
/// d'essai), ou révoqué à distance. Réévalue tout au lancement de l'app.
/// </summary>
public sealed class LicenseManager
{
    private readonly ServerSettings _settings;
    private readonly string _machineFingerprint;
    private LicenseCheckState? _checkState;
    private DemoState? _demoState;
    private bool _revokedRemotely;
    public LicenseMode Mode { get; private set; }

    /// <summary>Licence actuellement chargée si <see cref="Mode"/> l'indique (null sinon).</summary>
    public LicenseFile? License { get; private set; }

    /// <summary>Identifiant de cette machine (affiché dans l'onglet Sécurité pour le support).</summary>
    public string MachineId => _machineFingerprint;

    /// <summary>Diagnostic lisible de l'état de la licence au démarrage (fichier absent,
    /// invalide, etc.) — null si tout va bien ou sans objet, remonté dans l'onglet Sécurité.</summary>
    public string? DiagnosticInfo { get; private set; }

    /// <summary>Jours restants avant blocage depuis la dernière vérif (calculé au démarrage,
    /// sert au message de bandeau "bloquera dans X jours"). Null si pas de licence ou si la
    /// marge est encore large.</summary>
    public int? DaysUntilBlock { get; private set; }

    /// <summary>Jours de période d'essai restants en mode démo (0/null si plus).</summary>
    public int? TrialDaysRemaining { get; private set; }

    /// <summary>Durée d'une session en mode démo limitée dans le temps (minutes).</summary>
    public int SessionLimitMinutes => _settings.DemoSessionLimitMinutes;

    /// <summary>Texte du message de relance en mode démo.</summary>
    public string DemoNagMessage => _settings.DemoNagMessage;

    public LicenseManager(ServerSettings settings)
    {
        _settings = settings;
        _machineFingerprint = MachineFingerprint.Compute();
        Refresh();
    }

    /// <summary>Marque un contact réussi avec le serveur (preuve de bonne foi anti-tricherie horloge).</summary>
    public void RecordSuccessfulPing()
    {
        _checkState?.RecordSuccessfulCheck();
        Refresh();
    }

    /// <summary>Envoie un ping au serveur de licence (non bloquant, ignore silencieusement
    /// les erreurs réseau/serveur — l'app reste utilisable hors-ligne) : met à jour les
    /// réglages de démo depuis la réponse, et détecte une éventuelle révocation à distance.
    /// <paramref name="appVersion"/> : version de l'appli, envoyée avec le ping. Les réglages
    /// sont mis à jour à chaque réponse ; le contact réussi n'est marqué que si la licence
    /// n'est pas révoquée.</summary>
    public async System.Threading.Tasks.Task PingServerAsync(string appVersion)
    {
        var licenseId = License?.LicenseId ?? "";
        var customerName = License?.CustomerName ?? "";
        var customerEmail = License?.CustomerEmail ?? "";
        var result = await LicensePingClient.TryPingAsync(_machineFingerprint, licenseId, customerName, customerEmail, appVersion)
            .ConfigureAwait(false);
        // A null result covers every network or server failure; the current settings and
        // revocation flag stay as they are, so the app keeps working offline.
        if (result == null) return;

        // The server's demo settings are persisted so they still apply on later offline starts.
        _settings.DemoTrialDays = result.DemoTrialDays;
        _settings.DemoSessionLimitMinutes = result.DemoSessionLimitMinutes;
        _settings.DemoNagMessage = result.DemoNagMessage;
        _settings.DemoMaxSessions = result.DemoMaxSessions;
        _settings.DemoMaxSessionsCountMode = result.DemoMaxSessionsCountMode;
        _settings.Save();

        _revokedRemotely = result.Revoked;
        // A revoked answer does not count as a successful contact, so the offline stamp is not
        // refreshed.
        if (!result.Revoked)
            RecordSuccessfulPing();
        else
            Refresh();
    }

    /// <summary>Réévalue le mode actuel (à appeler au démarrage). Cherche une licence
    /// valide sur disque, sinon démarre ou reprend la démo.</summary>
    public void Refresh()
    {
        var licenseFile = Path.Combine(AppDataPaths.DataDirectory, "stagelink.stagelicense");
        var license = LicenseVerifier.TryLoadAndVerify(licenseFile);

        // A signed licence counts only if it was issued for this machine's fingerprint; a valid
        // signature with another fingerprint falls through to demo mode.
        if (license != null && license.MachineFingerprint == _machineFingerprint)
        {
            License = license;
            DiagnosticInfo = null;
            ApplyLicensedMode(license);
        }
        else
        {
            License = null;
            // Clearing the check state keeps RecordSuccessfulPing from stamping a contact against
            // a licence that no longer applies.
            _checkState = null;
            DaysUntilBlock = null;

            // When the file verified but is bound to another machine, both fingerprints are shown
            // so support can compare them; otherwise the verifier's own reason is reused.
            DiagnosticInfo = license != null
                ? $"Licence trouvee mais empreinte machine differente (fichier : {license.MachineFingerprint} / cette machine : {_machineFingerprint})."
                : LicenseVerifier.LastFailureReason;

            ApplyDemoMode();
        }

        // Remote revocation overrides every mode computed above, licensed or demo, until a later
        // ping reports it lifted.
        if (_revokedRemotely)
            Mode = LicenseMode.Revoked;
    }

    private void ApplyLicensedMode(LicenseFile license)
    {
        _checkState = LicenseCheckState.LoadOrCreate(license.LicenseId);
        // Drift is measured from the last successful server contact, so moving the clock back
        // cannot extend the offline allowance past that stamp.
        var drift = DateTime.UtcNow - _checkState.LastSuccessfulCheckUtc;
        // Whole days are truncated, e.g. threshold 14 and drift 12.7 days gives 14 - 12 = 2
        // remaining, which is a warning.
        var remainingDays = _checkState.OfflineThresholdDays - (int)drift.TotalDays;

        // Zero or negative remaining days means the offline allowance is used up; the banner then
        // shows 0.
        if (remainingDays <= 0)
        {
            Mode = LicenseMode.LicensedBlocked;
            DaysUntilBlock = 0;
        }
        else if (remainingDays <= 3)
        {
            Mode = LicenseMode.LicensedWarning;
            DaysUntilBlock = remainingDays;
        }
        else
        {
            Mode = LicenseMode.Licensed;
            DaysUntilBlock = null;
        }
        TrialDaysRemaining = null;
    }

    private void ApplyDemoMode()
    {
        var demo = DemoState.LoadOrStart(_machineFingerprint);
        _demoState = demo;
        // Elapsed days are truncated, e.g. 30 trial days and 30.9 days elapsed leaves 30 - 30 = 0,
        // so the session limit applies.
        var elapsedDays = (int)(DateTime.UtcNow - demo.TrialStartUtc).TotalDays;
        var remainingTrialDays = _settings.DemoTrialDays - elapsedDays;

        if (remainingTrialDays > 0)
        {
            Mode = LicenseMode.DemoActive;
            TrialDaysRemaining = remainingTrialDays;
        }
        else
        {
            Mode = LicenseMode.DemoSessionLimited;
            TrialDaysRemaining = 0;
        }

        // The session cap is checked after the trial test so it can override both DemoActive and
        // DemoSessionLimited; 0 or less disables it.
        if (_settings.DemoMaxSessions > 0 && demo.SessionsUsed >= _settings.DemoMaxSessions)
            Mode = LicenseMode.DemoExhausted;

        DaysUntilBlock = null;
    }

    /// <summary>Appelée au démarrage de chaque session démo, pour le compteur
    /// "nombre maximum de sessions" le cas échéant.</summary>
    public void RecordDemoSessionStart()
    {
        // Licensed machines and a disabled cap never count sessions.
        if (License != null || _settings.DemoMaxSessions <= 0) return;
        // "sinceInstall" counts every demo session; any other value counts only once the trial
        // days are over.
        var countingNow = _settings.DemoMaxSessionsCountMode == "sinceInstall"
            || Mode == LicenseMode.DemoSessionLimited;
        if (!countingNow) return;
        _demoState?.RecordSession();
        // Refresh so reaching the cap switches Mode to DemoExhausted immediately.
        Refresh();
    }
}
