using System.Text.Json;

namespace StageLink.Server.Security;

/// <summary>Appareil de controle appaire : sa cle d'appairage (Base64) et la date d'appairage.</summary>
public sealed record AuthorizedDevice(Guid DeviceId, string Key, string DeviceName, DateTime PairedAtUtc);

/// <summary>
/// Appareils autorises, gardes dans paired-devices.json du dossier de donnees : ils se
/// reconnectent avec leur cle sans nouveau code, jusqu'a leur revocation.
/// </summary>
public sealed class PairingStore
{
    private readonly object _lock = new();
    private readonly string _filePath = Path.Combine(AppDataPaths.DataDirectory, "paired-devices.json");
    private readonly List<AuthorizedDevice> _devices;

    public PairingStore()
    {
        try
        {
            _devices = File.Exists(_filePath)
                ? JsonSerializer.Deserialize<List<AuthorizedDevice>>(File.ReadAllText(_filePath)) ?? []
                : [];
        }
        catch
        {
            // An unreadable file starts an empty list; every device then pairs again.
            _devices = [];
        }
    }

    public bool TryGetKey(Guid deviceId, out byte[] key)
    {
        lock (_lock)
        {
            var device = _devices.FirstOrDefault(d => d.DeviceId == deviceId);
            key = device is null ? [] : Convert.FromBase64String(device.Key);
            return device is not null;
        }
    }

    /// <summary>Adds the device, or replaces its key and name if it was already paired.</summary>
    public void Authorize(Guid deviceId, byte[] key, string deviceName)
    {
        lock (_lock)
        {
            _devices.RemoveAll(d => d.DeviceId == deviceId);
            _devices.Add(new AuthorizedDevice(deviceId, Convert.ToBase64String(key), deviceName, DateTime.UtcNow));
            SaveLocked();
        }
    }

    public void Revoke(Guid deviceId)
    {
        lock (_lock)
        {
            if (_devices.RemoveAll(d => d.DeviceId == deviceId) > 0) SaveLocked();
        }
    }

    public IReadOnlyList<AuthorizedDevice> List()
    {
        lock (_lock) return _devices.ToList();
    }

    private void SaveLocked()
    {
        try { File.WriteAllText(_filePath, JsonSerializer.Serialize(_devices)); }
        catch { }
    }
}
