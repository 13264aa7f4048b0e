using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace StageLink.Common.Security;

/// <summary>Jeton de récupération : 32 octets aléatoires, en hexadécimal minuscule.</summary>
public static class LicenseFetchToken
{
  /// <summary>
  /// 32 random bytes give 64 lowercase hex characters, the only form Hash accepts, so a generated
  /// token always hashes.
  /// </summary>
  public static string Generate() =>
    Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

  /// <summary>Empreinte SHA-256 du jeton. Entrée hex minuscule de 64 caractères
  /// exigée ; toute anomalie est un échec franc.</summary>
  public static string Hash(string token)
  {
    // Uppercase or wrong-length tokens are rejected rather than normalised, so one token has
    // exactly one hash.
    if (token is null || token.Length != 64 ||
        !token.All(char.IsAsciiHexDigitLower))
      throw new ArgumentException("Jeton de recuperation invalide", nameof(token));
    return Convert.ToHexString(
      SHA256.HashData(Encoding.ASCII.GetBytes(token))).ToLowerInvariant();
  }
}
