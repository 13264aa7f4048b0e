using System;
using System.IO;
using System.Text.Json;
using StageLink.Common.Identity;

namespace StageLink.Client.Security
{
    public sealed class DeviceIdentity
    {
        /// <summary>El nom que mostra el monitor: el personalitzat si se n'ha triat un,
        /// i el del host en cas contrari.</summary>
        public string EffectiveDeviceName() => DeviceNamePolicy.Resolve(DeviceName, Environment.MachineName);

        /// <summary>Canvia el nom simple de l'aparell i el desa. El <see cref="DeviceId"/> no es toca.</summary>
        public void SetDeviceName(string? name)
        {
            // Names rejected by the policy leave the current name and the saved file unchanged.
            string? normalized = DeviceNamePolicy.Normalize(name);
            if (normalized is null) return;
            DeviceName = normalized;
            Save();
        }

        public Guid DeviceId { get; set; } = Guid.NewGuid();
        public string DeviceName { get; set; } = Environment.MachineName;

        private static string FilePath => Path.Combine(AppDataPaths.DataDirectory, "stagelink-device-identity.json");

        /// <summary>
        /// A missing, unreadable or unparsable file yields a new identity with a fresh DeviceId,
        /// which is saved and replaces the old file.
        /// </summary>
        public static DeviceIdentity Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    string json = File.ReadAllText(FilePath);
                    DeviceIdentity? value = JsonSerializer.Deserialize<DeviceIdentity>(json);
                    if (value is not null) return value;
                }
            }
            catch { }
            DeviceIdentity created = new DeviceIdentity();
            created.Save();
            return created;
        }

        public void Save()
        {
            try
            {
                string json = JsonSerializer.Serialize(this);
                File.WriteAllText(FilePath, json);
            }
            catch { }
        }
    }

    public sealed class PairedServersStore
    {
        public System.Collections.Generic.Dictionary<string, string> KeysBase64 { get; set; } = new System.Collections.Generic.Dictionary<string, string>();

        private static string FilePath => Path.Combine(AppDataPaths.DataDirectory, "stagelink-paired-servers.json");

        /// <summary>Set when the file was there but could not be read or parsed at Load.</summary>
        private bool _unread;

        public static PairedServersStore Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    string json = File.ReadAllText(FilePath);
                    PairedServersStore? value = JsonSerializer.Deserialize<PairedServersStore>(json);
                    if (value is not null) return value;
                }
            }
            catch { return new PairedServersStore { _unread = true }; }
            return new PairedServersStore();
        }

        /// <summary>
        /// Throws FormatException if the stored value is not valid Base64.
        /// </summary>
        public bool TryGetKey(string serverKey, out byte[] key)
        {
            if (KeysBase64.TryGetValue(serverKey, out string? b64))
            {
                key = Convert.FromBase64String(b64);
                return true;
            }
            key = Array.Empty<byte>();
            return false;
        }

        /// <summary>
        /// The same server key overwrites the earlier key; the whole store is rewritten on each
        /// save.
        /// </summary>
        public void Save(string serverKey, byte[] key)
        {
            KeysBase64[serverKey] = Convert.ToBase64String(key);
            Save();
        }

        private void Save()
        {
            // Write errors are swallowed, so keys may exist only in memory until a later save
            // succeeds. A file unread at Load is read first, so its keys are kept; while it still
            // cannot be read, it is not overwritten.
            try
            {
                if (_unread)
                {
                    foreach (var pair in JsonSerializer.Deserialize<PairedServersStore>(File.ReadAllText(FilePath))?.KeysBase64 ?? new())
                        if (!KeysBase64.ContainsKey(pair.Key)) KeysBase64[pair.Key] = pair.Value;
                    _unread = false;
                }
                string json = JsonSerializer.Serialize(this);
                File.WriteAllText(FilePath, json);
            }
            catch { }
        }
    }
}
