using System.Security.Cryptography;

namespace StageLink.Server.Security;

/// <summary>
/// Paire de cles RSA de ce poste (server-identity.xml dans le dossier de donnees), enregistree
/// aupres du serveur de licence pour signer les demandes d'envoi des codes d'appairage par
/// courriel. <see cref="KeyId"/> est le SHA-256 (hex minuscule) de la cle publique SPKI.
/// </summary>
public sealed class ServerIdentity : IDisposable
{
    private static readonly string KeyPath = Path.Combine(AppDataPaths.DataDirectory, "server-identity.xml");
    private readonly RSA _rsa;

    public string PublicKeySpkiBase64 { get; }
    public string KeyId { get; }

    private ServerIdentity(RSA rsa)
    {
        _rsa = rsa;
        var spki = SubjectPublicKeyInfo(rsa.ExportParameters(false));
        PublicKeySpkiBase64 = Convert.ToBase64String(spki);
        KeyId = Convert.ToHexString(SHA256.HashData(spki)).ToLowerInvariant();
    }

    /// <summary>The saved key pair, or null when there is none or it cannot be read.</summary>
    public static ServerIdentity? TryOpenExisting()
    {
        try
        {
            if (!File.Exists(KeyPath)) return null;
            var rsa = RSA.Create();
            rsa.FromXmlString(File.ReadAllText(KeyPath));
            return new ServerIdentity(rsa);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>The saved key pair, or a new 2048-bit one saved first; throws if it cannot be saved.</summary>
    public static ServerIdentity OpenOrCreate()
    {
        var existing = TryOpenExisting();
        if (existing is not null) return existing;
        var rsa = RSA.Create();
        rsa.KeySize = 2048;
        File.WriteAllText(KeyPath, rsa.ToXmlString(true));
        return new ServerIdentity(rsa);
    }

    /// <summary>RSA PKCS#1 v1.5 over SHA-256 of the UTF-8 canonical text, in Base64.</summary>
    public string Sign(string canonical)
        => Convert.ToBase64String(_rsa.SignData(System.Text.Encoding.UTF8.GetBytes(canonical), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

    public void Dispose() => _rsa.Dispose();

    // DER: SEQUENCE { SEQUENCE { rsaEncryption OID, NULL }, BIT STRING { SEQUENCE { n, e } } }.
    private static byte[] SubjectPublicKeyInfo(RSAParameters key)
    {
        byte[] algorithm = [0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01, 0x05, 0x00];
        var rsaKey = Der(0x30, [.. Integer(key.Modulus!), .. Integer(key.Exponent!)]);
        return Der(0x30, [.. Der(0x30, algorithm), .. Der(0x03, [0x00, .. rsaKey])]);
    }

    private static byte[] Integer(byte[] unsignedBigEndian)
    {
        var value = unsignedBigEndian.SkipWhile(b => b == 0).ToArray();
        return Der(0x02, value.Length == 0 || value[0] >= 0x80 ? [0x00, .. value] : value);
    }

    private static byte[] Der(byte tag, byte[] content)
    {
        var n = content.Length;
        byte[] length = n < 0x80 ? [(byte)n] : n < 0x100 ? [0x81, (byte)n] : [0x82, (byte)(n >> 8), (byte)n];
        return [tag, .. length, .. content];
    }
}
