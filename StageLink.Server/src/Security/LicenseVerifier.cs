using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace StageLink.Server.Security;

/// <summary>
/// Vérifie les licences côté client via la clé publique RSA embarquée.
/// Aucun appel réseau : tout se vérifie hors-ligne.
/// </summary>
internal static class LicenseVerifier
{
    private const string PublicKeyPem = """
        -----BEGIN PUBLIC KEY-----
        MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAvMUonaF2b0wgx8z/DMRR
        erijJ3WzaiwYgp/N4dia4myaxVw+N7C24jhcsDdfuEwgXccDQti9HuXlrfPek7WJ
        dcBVwMVf1QE+APktYXKqEpAXMmF84QBBriUaggraFLLmn+1RRXoD0mM6uUlVrBsR
        qMErinhDnziw8pVMP9P6WdowmuV0ohwukTXq30invTVFweSIEfJcs/ILpjCkYjmB
        4LY0iCxWvs7cjZ4kC9k1bLedc05y8AaWCr5G8I4XiMW1XfQqI4c0L33vYV/P6CIF
        7+Fo60iHt/+CTlGEMnWkCw3ie1+ehP8pz1isABb3VMSrShF6mjxgGLLymo9HXHZY
        OQIDAQAB
        -----END PUBLIC KEY-----
        """;

    /// <summary>Dernière raison d'échec (fichier absent, JSON invalide, signature invalide…)
    /// du point de vue de l'utilisateur, lue par LicenseManager pour l'afficher dans l'onglet
    /// Sécurité — null si la dernière tentative a réussi ou n'a pas eu lieu.</summary>
    public static string? LastFailureReason { get; private set; }

    public static LicenseFile? TryLoadAndVerify(string filePath)
    {
        // Cleared first so a success never leaves an older failure reason visible.
        LastFailureReason = null;
        try
        {
            if (!File.Exists(filePath))
            {
                LastFailureReason = $"Aucun fichier de licence trouve ({filePath}).";
                return null;
            }
            var json = File.ReadAllText(filePath);
            var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            // JSON that deserializes to null, for example the literal null, is reported as empty
            // or invalid.
            var license = JsonSerializer.Deserialize<LicenseFile>(json, opts);
            if (license == null)
            {
                LastFailureReason = "Fichier de licence vide ou JSON invalide.";
                return null;
            }
            // Only the canonical payload is signed, so any field outside it is not covered by the
            // signature check.
            if (!Verify(license))
            {
                LastFailureReason = "Signature invalide (fichier de licence corrompu ou altere).";
                return null;
            }
            return license;
        }
        catch (Exception e)
        {
            // Read or parse errors are reported with their type and message rather than thrown.
            LastFailureReason = $"Erreur de lecture ({e.GetType().Name}: {e.Message}).";
            return null;
        }
    }

    public static bool Verify(LicenseFile license)
    {
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem(PublicKeyPem.AsSpan());
            // The payload is hashed as UTF-8 bytes; signer and verifier must produce the exact
            // same string.
            var bytes = System.Text.Encoding.UTF8.GetBytes(license.CanonicalPayload);
            var sig = Convert.FromBase64String(license.Signature);
            // RSA with SHA-256 and PKCS#1 v1.5 padding; the licence must be signed with the same
            // scheme.
            return rsa.VerifyData(bytes, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch
        {
            // A malformed Base64 signature or other failure during verification counts as an
            // invalid signature.
            return false;
        }
    }
}
