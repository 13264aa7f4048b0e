/*
 * Registers this server's signing identity with a remote licensing service, then emails newly
 * issued pairing codes to the license holder. PairingEmailRegistration keeps the registration
 * record (key id plus license id) in memory under one lock, persists it as JSON, and provides the
 * shared license fields, per-request id, timestamp and nonce, and the JSON POST.
 * PairingEmailService listens for codes from PairingManager. At most one background worker sends
 * the newest code, after checking the license, the registration, the local identity and a local
 * rate limit. An email is attempted only after ConfirmAsync has succeeded for the current license.
 */
using System.Globalization;
using System.Net.Http.Json;
using StageLink.Common.Security;
using System.Text.Json;
using StageLink.Common.Localization;
using StageLink.Server.Diagnostics;

namespace StageLink.Server.Security;

/// <summary>
/// Server-side registration state for pairing code emails. Registration binds this mini-PC
/// keypair to the license.
/// </summary>
public static class PairingEmailRegistration
{
    private const string RequestUrl = "https://www.licensing.example/api/stagelink_identity_register_request.php";
    private const string ConfirmUrl = "https://www.licensing.example/api/stagelink_identity_register_confirm.php";
    /// <summary>
    /// A request that runs past the 20-second timeout surfaces as TaskCanceledException without the
    /// caller's token being cancelled, so PostAsync reports it as an offline failure.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    private static readonly string StatePath = Path.Combine(AppDataPaths.DataDirectory, "pairing-email-identity.json");
    private static readonly object StateLock = new();
    /// <summary>
    /// _state means nothing until _stateLoaded is true. Both fields are read and written only under
    /// StateLock.
    /// </summary>
    private static RegistrationState? _state;
    private static bool _stateLoaded;

    public sealed record Result(bool Ok, string? ErrorCode);

    /// <summary>
    /// The binding is per license id, so a record saved for one license reads as unregistered when
    /// another license is current.
    /// </summary>
    private sealed record RegistrationState(string KeyId, string LicenseId, DateTime RegisteredUtc);

    private sealed class ResponseDto
    {
        public bool Ok { get; set; }

        public string? Error { get; set; }
    }

    public static bool IsRegistered(LicenseFile license) => RegisteredKeyId(license) is not null;

    /// <summary>
    /// Loads the record lazily and returns its key id only if the stored license id matches. For
    /// example, a record for license A queried with license B yields null.
    /// </summary>
    public static string? RegisteredKeyId(LicenseFile license)
    {
        lock (StateLock)
        {
            LoadStateLocked();
            return _state is not null && _state.LicenseId == license.LicenseId
                ? _state.KeyId
                : null;
        }
    }

    /// <summary>
    /// Setting _stateLoaded stops LoadStateLocked from reading the file again in this process, even
    /// when a failing delete is ignored.
    /// </summary>
    public static void Clear()
    {
        lock (StateLock)
        {
            _state = null;
            _stateLoaded = true;
            try { File.Delete(StatePath); } catch { }
        }
    }

    /// <summary>
    /// Asks the service to start registration by sending a confirmation code. Local state is left
    /// unchanged.
    /// </summary>
    public static Task<Result> RequestAsync(
        LicenseFile license, ServerIdentity identity, string language, CancellationToken ct)
    {
        var (requestId, timestamp, nonce) = NewRequestContext();
        var payload = LicenseFields(license);
        payload["keyId"] = identity.KeyId;
        payload["publicKey"] = identity.PublicKeySpkiBase64;
        payload["requestId"] = requestId;
        payload["timestamp"] = timestamp;
        payload["nonce"] = nonce;
        payload["language"] = language;
        // The signature covers license id, fingerprint, key id, request id, timestamp and nonce,
        // but not the public key or the language.
        payload["requestSignature"] = identity.Sign(SignedRequestCanonical.RegisterRequest(
            license.LicenseId, license.MachineFingerprint, identity.KeyId, requestId, timestamp, nonce));
        return PostAsync(RequestUrl, payload, ct);
    }

    /// <summary>
    /// Sends the confirmation code with a smaller payload that has no customer fields. The
    /// registration is recorded only when the server answers ok.
    /// </summary>
    public static async Task<Result> ConfirmAsync(
        LicenseFile license, ServerIdentity identity, string confirmationCode, CancellationToken ct)
    {
        var (requestId, timestamp, nonce) = NewRequestContext();
        var payload = new Dictionary<string, object?>
        {
            ["licenseId"] = license.LicenseId,
            ["machineFingerprint"] = license.MachineFingerprint.ToLowerInvariant(),
            ["keyId"] = identity.KeyId,
            ["requestId"] = requestId,
            ["timestamp"] = timestamp,
            ["nonce"] = nonce,
            ["code"] = confirmationCode,
            ["requestSignature"] = identity.Sign(SignedRequestCanonical.RegisterConfirm(
                license.LicenseId, license.MachineFingerprint, identity.KeyId,
                requestId, timestamp, nonce, confirmationCode))
        };
        var result = await PostAsync(ConfirmUrl, payload, ct).ConfigureAwait(false);
        if (result.Ok)
        {
            lock (StateLock)
            {
                // If the file write fails, the error is swallowed and the registration holds only
                // in memory until the process ends.
                _state = new RegistrationState(identity.KeyId, license.LicenseId, DateTime.UtcNow);
                _stateLoaded = true;
                try { File.WriteAllText(StatePath, JsonSerializer.Serialize(_state)); } catch { }
            }
        }
        return result;
    }

    /// <summary>
    /// The caller must hold StateLock. The file is read at most once. A missing, unreadable or
    /// malformed file leaves _state null.
    /// </summary>
    private static void LoadStateLocked()
    {
        if (_stateLoaded) return;
        _stateLoaded = true;
        try
        {
            if (File.Exists(StatePath))
                _state = JsonSerializer.Deserialize<RegistrationState>(File.ReadAllText(StatePath));
        }
        catch
        {
            _state = null;
        }
    }

    /// <summary>
    /// Returns a new mutable dictionary so each caller can add its own keys. IssuedUtc uses
    /// round-trip format with the invariant culture, so the string does not depend on the machine's
    /// locale.
    /// </summary>
    internal static Dictionary<string, object?> LicenseFields(LicenseFile license) => new()
    {
        ["licenseId"] = license.LicenseId,
        ["customerName"] = license.CustomerName,
        ["customerEmail"] = license.CustomerEmail,
        ["machineFingerprint"] = license.MachineFingerprint,
        ["issuedUtc"] = license.IssuedUtc.ToString("O", CultureInfo.InvariantCulture),
        ["signature"] = license.Signature
    };

    /// <summary>
    /// The request id is a hyphenated GUID and the timestamp is in Unix seconds. The nonce comes
    /// from 16 random bytes, giving 32 lowercase hex characters.
    /// </summary>
    internal static (string RequestId, long Timestamp, string Nonce) NewRequestContext() => (
        Guid.NewGuid().ToString("D"),
        DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLowerInvariant());

    /// <summary>
    /// Succeeds only when the HTTP status is a success and the body parses with ok set to true.
    /// Otherwise the error code is the server's error field or falls back to the status, so a 503
    /// with a non-JSON body gives "http_503". Cancellation through ct is rethrown.
    /// </summary>
    internal static async Task<Result> PostAsync(
        string url, Dictionary<string, object?> payload, CancellationToken ct)
    {
        try
        {
            using var response = await Http.PostAsJsonAsync(url, payload, ct).ConfigureAwait(false);
            ResponseDto? parsed = null;
            // A body that is not valid JSON is tolerated so the status code can still be reported.
            try { parsed = await response.Content.ReadFromJsonAsync<ResponseDto>(JsonOptions, ct).ConfigureAwait(false); }
            catch (JsonException) { }
            return response.IsSuccessStatusCode && parsed is { Ok: true }
                ? new Result(true, null)
                : new Result(false, parsed?.Error ?? $"http_{(int)response.StatusCode}");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or NotSupportedException)
        {
            // A null error code marks a transport failure as opposed to a server refusal; callers
            // map it to Offline.
            return new Result(false, null);
        }
    }
}

/// <summary>
/// Turns code-issued events into at most one running send worker, applies a local rate limit, and
/// reports progress through StatusChanged.
/// </summary>
public sealed class PairingEmailService
{
    public enum PairingEmailStatus
    {
        Sending,
        Sent,
        RateLimited,
        Unavailable,
        NotActivated
    }

    /// <summary>
    /// Raised from the worker thread, or from the caller's thread in ReportManualRequestState.
    /// ReportStatus logs and swallows handler exceptions.
    /// </summary>
    public event EventHandler<PairingEmailStatus>? StatusChanged;

    private const string MailUrl = "https://www.licensing.example/api/stagelink_pairing_code_mail.php";
    /// <summary>
    /// Together with the two spans below, this allows one attempt per minute and at most 10
    /// successful sends in a rolling hour.
    /// </summary>
    private const int MaxSentPerWindow = 10;
    private static readonly TimeSpan MinIntervalBetweenAttempts = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan SentWindow = TimeSpan.FromHours(1);

    private readonly PairingManager _pairing;
    private readonly object _lock = new();
    /// <summary>
    /// Holds timestamps of successful sends only. Old entries are pruned at each limit check.
    /// </summary>
    private readonly List<DateTime> _sentAtUtc = new();
    private readonly LicenseManager _licenseManager;
    /// <summary>
    /// Updated by every attempt that passes the limit check, whether or not the send succeeds.
    /// </summary>
    private DateTime _lastAttemptUtc = DateTime.MinValue;
    /// <summary>
    /// _latestCode and _workerRunning are read and written only under _lock, and together they hand
    /// codes from the event to the worker.
    /// </summary>
    private string? _latestCode;
    private bool _workerRunning;

    public PairingEmailService(PairingManager pairing, LicenseManager licenseManager)
    {
        _pairing = pairing;
        _licenseManager = licenseManager;
        _pairing.CodeIssuedForPendingRequest += OnCodeIssued;
    }

    /// <summary>
    /// Runs on the thread that raised the event, which in PairingManager holds that class's lock.
    /// So it only checks the license and registration and then hands off the code.
    /// </summary>
    private void OnCodeIssued(object? sender, string code)
    {
        if (!TryGetUsableLicense(out var license))
        {
            StartupLog.Mark("pairingEmail: non envoye (pas de licence valide)");
            return;
        }
        if (!PairingEmailRegistration.IsRegistered(license))
        {
            StartupLog.Mark("pairingEmail: non envoye (identite serveur non enregistree)");
            return;
        }

        lock (_lock)
        {
            _latestCode = code;
            // A running worker picks up this code on its next loop, replacing any code it has not
            // sent yet.
            if (_workerRunning) return;
            _workerRunning = true;
        }
        _ = Task.Run(SendPendingAsync);
    }

    /// <summary>
    /// Each loop takes the latest code and clears it. When no code is left, the flag is cleared
    /// inside the same lock as the check, so a code stored by OnCodeIssued is either picked up here
    /// or starts a new worker.
    /// </summary>
    private async Task SendPendingAsync()
    {
        try
        {
            while (true)
            {
                string? code;
                lock (_lock)
                {
                    code = _latestCode;
                    _latestCode = null;
                    if (code is null)
                    {
                        _workerRunning = false;
                        return;
                    }
                }

                // Drops codes that have expired, were burned by wrong guesses, or were replaced.
                if (!_pairing.IsCurrentCode(code))
                {
                    StartupLog.Mark("pairingEmail: non envoye (code deja remplace)");
                    continue;
                }
                if (!TryGetUsableLicense(out var license))
                {
                    StartupLog.Mark("pairingEmail: non envoye (pas de licence valide)");
                    ReportStatus(PairingEmailStatus.Unavailable);
                    continue;
                }

                using var identity = ServerIdentity.TryOpenExisting();
                // If the local key is missing or differs from the registered one, the registration
                // is cleared, so later codes are not emailed until registration is redone.
                if (identity is null || identity.KeyId != PairingEmailRegistration.RegisteredKeyId(license))
                {
                    PairingEmailRegistration.Clear();
                    StartupLog.Mark("pairingEmail: non envoye (identite locale absente ou differente)");
                    ReportStatus(PairingEmailStatus.Unavailable);
                    continue;
                }

                lock (_lock)
                {
                    var now = DateTime.UtcNow;
                    // For example, with 10 sends in the last hour the next code is refused until
                    // the oldest send is more than an hour old.
                    _sentAtUtc.RemoveAll(t => now - t > SentWindow);
                    // A refused code is dropped, not retried. For example, a code issued 30
                    // seconds after an earlier attempt is only reported as RateLimited.
                    if (now - _lastAttemptUtc < MinIntervalBetweenAttempts ||
                        _sentAtUtc.Count >= MaxSentPerWindow)
                    {
                        StartupLog.Mark("pairingEmail: non envoye (limite locale)");
                        ReportStatus(PairingEmailStatus.RateLimited);
                        continue;
                    }
                    // Set before sending, so a failed post still counts toward the one-minute
                    // spacing.
                    _lastAttemptUtc = now;
                }

                ReportStatus(PairingEmailStatus.Sending);
                var outcome = await PostAsync(license, identity, code).ConfigureAwait(false);
                // The server rejected the identity, so the registration is cleared and later codes
                // stop until the server is registered again.
                if (outcome == MailOutcome.Unauthorized)
                    PairingEmailRegistration.Clear();
                if (outcome == MailOutcome.Sent)
                    lock (_lock) { _sentAtUtc.Add(DateTime.UtcNow); }
                StartupLog.Mark($"pairingEmail: {outcome}");
                // Failed and Offline both appear to listeners as Unavailable.
                ReportStatus(outcome switch
                {
                    MailOutcome.Sent => PairingEmailStatus.Sent,
                    MailOutcome.RateLimited => PairingEmailStatus.RateLimited,
                    _ => PairingEmailStatus.Unavailable,
                });
            }
        }
        catch (Exception ex)
        {
            StartupLog.Mark("pairingEmail: echec interne (" + ex.GetType().Name + ")");
            // Resetting the flag lets the next issued code start a new worker. Any code stored
            // meanwhile waits until then.
            lock (_lock) { _workerRunning = false; }
        }
    }

    /// <summary>
    /// Reports NotActivated only when a usable license exists without a registration. In every
    /// other case it reports nothing.
    /// </summary>
    public void ReportManualRequestState()
    {
        if (TryGetUsableLicense(out var license) &&
            !PairingEmailRegistration.IsRegistered(license))
        {
            ReportStatus(PairingEmailStatus.NotActivated);
        }
    }

    private void ReportStatus(PairingEmailStatus status)
    {
        try { StatusChanged?.Invoke(this, status); }
        catch (Exception ex)
        {
            StartupLog.Mark("pairingEmail: echec affichage etat (" + ex.GetType().Name + ")");
        }
    }

    /// <summary>
    /// A license is usable only in Licensed or LicensedWarning mode. When this returns false, the
    /// out value may be null, so callers check the result first.
    /// </summary>
    private bool TryGetUsableLicense(out LicenseFile license)
    {
        var current = _licenseManager.License;
        var usable = current is not null &&
            (_licenseManager.Mode == LicenseMode.Licensed ||
             _licenseManager.Mode == LicenseMode.LicensedWarning);
        license = current!;
        return usable;
    }

    private enum MailOutcome { Sent, RateLimited, Failed, Offline, Unauthorized }

    /// <summary>
    /// Uses CancellationToken.None, so a send cannot be cancelled and is bounded only by the
    /// 20-second client timeout. Any unexpected exception becomes Failed.
    /// </summary>
    private static async Task<MailOutcome> PostAsync(
        LicenseFile license, ServerIdentity identity, string code)
    {
        try
        {
            var (requestId, timestamp, nonce) = PairingEmailRegistration.NewRequestContext();
            var payload = PairingEmailRegistration.LicenseFields(license);
            payload["keyId"] = identity.KeyId;
            payload["requestId"] = requestId;
            payload["timestamp"] = timestamp;
            payload["nonce"] = nonce;
            payload["code"] = code;
            payload["language"] = LanguageInfo.Code(Loc.Current);
            // Unlike the registration request, this signature also covers the pairing code.
            payload["requestSignature"] = identity.Sign(SignedRequestCanonical.PairingMail(
                license.LicenseId, license.MachineFingerprint, identity.KeyId,
                requestId, timestamp, nonce, code));
            var result = await PairingEmailRegistration.PostAsync(
                MailUrl, payload, CancellationToken.None).ConfigureAwait(false);
            if (result.Ok) return MailOutcome.Sent;
            if (result.ErrorCode is not null)
                StartupLog.Mark("pairingEmail: refuse (" + result.ErrorCode + ")");

            // A null error code becomes Offline, and the three identity errors become
            // Unauthorized, which leads the caller to clear the registration.
            return result.ErrorCode switch
            {
                null => MailOutcome.Offline,
                "rate_limited" => MailOutcome.RateLimited,
                "identity_unknown" or "identity_revoked" or "identity_key_mismatch" => MailOutcome.Unauthorized,
                _ => MailOutcome.Failed,
            };
        }
        catch (Exception ex)
        {
            StartupLog.Mark("pairingEmail: echec (" + ex.GetType().Name + ")");
            return MailOutcome.Failed;
        }
    }
}
