using System.Security.Cryptography;
using System.Text.Json;

namespace StageLink.Server.Security;

/// <summary>
/// Enveloppe « JSON en Base64 . HMAC-SHA256 » des etats locaux de la licence et de l'essai : un
/// fichier modifie a la main ne se relit plus (TryUnwrap rend null).
/// </summary>
internal static class TamperEvidentStorage
{
    private static readonly byte[] MacKey = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("StageLink.Server/TamperEvidentStorage/v1"));

    public static string Wrap<T>(T value)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(value);
        return Convert.ToBase64String(json) + "." + Convert.ToBase64String(Mac(json));
    }

    public static T? TryUnwrap<T>(string text) where T : class
    {
        try
        {
            var parts = text.Trim().Split('.');
            if (parts.Length != 2) return null;
            var json = Convert.FromBase64String(parts[0]);
            if (!CryptographicOperations.FixedTimeEquals(Mac(json), Convert.FromBase64String(parts[1]))) return null;
            return JsonSerializer.Deserialize<T>(json);
        }
        catch
        {
            return null;
        }
    }

    private static byte[] Mac(byte[] data)
    {
        using var hmac = new HMACSHA256(MacKey);
        return hmac.ComputeHash(data);
    }
}
