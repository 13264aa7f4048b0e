/*
 * Runs the six-digit code handshake through which a device gets a per-device random key. A device
 * without a matching stored key is recorded as pending and causes a code to be issued for the
 * server's screen. Submitting that code within five minutes creates a 32-byte key in Store and
 * returns it. Code and pending-device state sit behind one lock, and a five-second timer expires
 * codes and forgets devices pending for more than 24 hours.
 */
using System.Security.Cryptography;
using StageLink.Common.Protocol;

namespace StageLink.Server.Security;

public sealed class PairingManager : IDisposable
{
    /// <summary>
    /// Wrong submissions are counted against the code, not per device. Ten of them burn the code.
    /// </summary>
    private const int MaxFailedAttemptsPerCode = 10;

    /// <summary>
    /// All three events are raised while _lock is held, on the thread that caused the change, which
    /// may be the timer thread.
    /// </summary>
    public event EventHandler<string?>? PendingCodeChanged;
    public event EventHandler<AuthorizedDevice>? DeviceAuthorized;
    public event EventHandler<string>? CodeIssuedForPendingRequest;
    public PairingStore Store { get; } = new();

    private static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(5);
    /// <summary>
    /// After a code is burned, HandleHello issues no new code for 30 seconds. RequestNewCode lifts
    /// this block.
    /// </summary>
    private static readonly TimeSpan BurnedCodeCooldown = TimeSpan.FromSeconds(30);

    private readonly object _lock = new();
    private readonly Dictionary<Guid, (string DeviceName, DateTime SeenUtc)> _pending = new();
    private string? _pendingCode;
    private DateTime _pendingCodeExpiresAt;
    private DateTime _codeGenerationBlockedUntil = DateTime.MinValue;
    private int _failedAttempts;
    private readonly Timer _expiryTimer;

    public PairingManager()
    {
        _expiryTimer = new Timer(_ => CheckExpiry(), null, 5000, 5000);
    }

    /// <summary>
    /// A device whose key matches the stored one is approved at once. Any other hello refreshes the
    /// pending entry and makes sure a code exists, but the code is never sent back to the device.
    /// </summary>
    public PairingResult HandleHello(PairingHello hello)
    {
        if (hello.Key is not null
            && Store.TryGetKey(hello.DeviceId, out var existing)
            && CryptographicOperations.FixedTimeEquals(existing, hello.Key))
        {
            return new PairingResult(PairingStatus.Approved, null, "Reconnecte");
        }

        lock (_lock)
        {
            _pending[hello.DeviceId] = (hello.DeviceName, DateTime.UtcNow);
            EnsurePendingCodeLocked();
        }
        return new PairingResult(PairingStatus.NeedsCode, null, "Code affiche sur l'ecran du mini-PC");
    }

    public PairingResult HandleCodeSubmit(PairingCodeSubmit submit)
    {
        lock (_lock)
        {
            if (_pendingCode is null || DateTime.UtcNow >= _pendingCodeExpiresAt)
            {
                // A missing or expired code gives the cooldown message while the burn block lasts
                // and the expiry message after it.
                return DateTime.UtcNow < _codeGenerationBlockedUntil
                    ? new PairingResult(PairingStatus.Denied, null, "Trop d'essais incorrects, reessaie dans quelques instants")
                    : new PairingResult(PairingStatus.Denied, null, "Code expire, relance la connexion");
            }

            if (!string.Equals(submit.Code, _pendingCode, StringComparison.Ordinal))
            {
                _failedAttempts++;
                if (_failedAttempts >= MaxFailedAttemptsPerCode)
                {
                    // Burning the code without setting an expiry means the next hello after the
                    // cooldown generates a fresh code.
                    _pendingCode = null;
                    _codeGenerationBlockedUntil = DateTime.UtcNow + BurnedCodeCooldown;
                    PendingCodeChanged?.Invoke(this, null);
                }
                return new PairingResult(PairingStatus.InvalidCode, null, "Code incorrect");
            }

            // A device that submits a code without an earlier hello is still authorized under a
            // default name.
            var deviceName = _pending.TryGetValue(submit.DeviceId, out var p) ? p.DeviceName : "Appareil inconnu";
            var key = RandomNumberGenerator.GetBytes(32);
            Store.Authorize(submit.DeviceId, key, deviceName);
            _pending.Remove(submit.DeviceId);
            // Each code works once. Other pending devices need the next hello or an operator
            // request to get a new code.
            _pendingCode = null;
            PendingCodeChanged?.Invoke(this, null);

            var auth = new AuthorizedDevice(submit.DeviceId, Convert.ToBase64String(key), deviceName, DateTime.UtcNow);
            DeviceAuthorized?.Invoke(this, auth);
            return new PairingResult(PairingStatus.Approved, key, "Appairage reussi");
        }
    }

    public bool IsAuthorized(Guid deviceId, byte[] key)
    {
        if (!Store.TryGetKey(deviceId, out var stored)) return false;
        return CryptographicOperations.FixedTimeEquals(stored, key);
    }

    /// <summary>
    /// Drops the current code and any cooldown, so a fresh code is always generated and also
    /// flagged for email.
    /// </summary>
    public string? RequestNewCode()
    {
        lock (_lock)
        {
            _pendingCode = null;
            _codeGenerationBlockedUntil = DateTime.MinValue;
            EnsurePendingCodeLocked(operatorRequested: true);
            return _pendingCode;
        }
    }

    public bool IsCurrentCode(string code)
    {
        lock (_lock)
        {
            return _pendingCode is not null && DateTime.UtcNow < _pendingCodeExpiresAt
                   && string.Equals(code, _pendingCode, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Keeps a code that is still valid and does nothing while blocked. A new code is zero-padded,
    /// so 42 becomes "000042". It is flagged for email only when the operator asked for it or a
    /// device said hello within the last five minutes.
    /// </summary>
    private void EnsurePendingCodeLocked(bool operatorRequested = false)
    {
        var now = DateTime.UtcNow;
        if (_pendingCode is not null && now < _pendingCodeExpiresAt) return;
        if (now < _codeGenerationBlockedUntil) return;

        _pendingCode = RandomNumberGenerator.GetInt32(0, 1000000).ToString("000000");
        _pendingCodeExpiresAt = now + CodeLifetime;
        _failedAttempts = 0;
        PendingCodeChanged?.Invoke(this, _pendingCode);
        if (operatorRequested || HasRecentPendingRequestLocked(now))
            CodeIssuedForPendingRequest?.Invoke(this, _pendingCode);
    }

    private bool HasRecentPendingRequestLocked(DateTime now)
        => _pending.Values.Any(p => now - p.SeenUtc < CodeLifetime);

    private void CheckExpiry()
    {
        lock (_lock)
        {
            var now = DateTime.UtcNow;
            if (_pendingCode is not null && now >= _pendingCodeExpiresAt)
            {
                _pendingCode = null;
                PendingCodeChanged?.Invoke(this, null);
            }
            // The keys are copied with ToList first, because entries cannot be removed from the
            // dictionary while it is being enumerated.
            foreach (var id in _pending.Where(p => now - p.Value.SeenUtc > TimeSpan.FromHours(24)).Select(p => p.Key).ToList())
                _pending.Remove(id);
        }
    }

    public void Dispose()
    {
        _expiryTimer.Dispose();
    }
}
