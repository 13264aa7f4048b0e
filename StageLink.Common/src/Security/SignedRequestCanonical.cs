/*
 * Builds the newline-joined text that a client signs and the host rebuilds to verify, for three
 * request kinds that differ only in their leading prefix and an optional six-digit code line.
 * Build validates every field first, so malformed input throws rather than producing a second
 * encoding of the same request.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace StageLink.Common.Security;

/// <summary>Contenu CANONIQUE des courriels porteurs de signatures, reconstruit À
/// L'IDENTIQUE par le client (signature) et l'hôte (vérification). LF
/// uniquement, ASCII, un champ par ligne ; le minuscule est imposé aux champs
/// hexadécimaux pour qu'il n'y ait qu'UNE représentation.</summary>
public static class SignedRequestCanonical
{
  // Préfixes de DOMAINE distincts : un courriel signé ne rejoue jamais une autre requête.
  public const string PairingMailPrefix       = "STAGELINK-PAIRING-MAIL-V1";
  public const string RegisterRequestPrefix   = "STAGELINK-IDENTITY-REGISTER-REQUEST-V1";
  public const string RegisterConfirmPrefix   = "STAGELINK-IDENTITY-REGISTER-CONFIRM-V1";

  public static string PairingMail(string licenseId, string machineFingerprint,
    string keyId, string requestId, long timestampUtc, string nonce, string pairingCode) =>
    Build(PairingMailPrefix, licenseId, machineFingerprint, keyId, requestId,
          timestampUtc, nonce, pairingCode);

  /// <summary>
  /// Passes null for the code, so the text stops after the nonce line and has seven lines instead
  /// of eight.
  /// </summary>
  public static string RegisterRequest(string licenseId, string machineFingerprint,
    string keyId, string requestId, long timestampUtc, string nonce) =>
    Build(RegisterRequestPrefix, licenseId, machineFingerprint, keyId, requestId,
          timestampUtc, nonce, null);

  public static string RegisterConfirm(string licenseId, string machineFingerprint,
    string keyId, string requestId, long timestampUtc, string nonce, string confirmationCode) =>
    Build(RegisterConfirmPrefix, licenseId, machineFingerprint, keyId, requestId,
          timestampUtc, nonce, confirmationCode);

  private static string Build(string prefix, string licenseId, string machineFingerprint,
    string keyId, string requestId, long timestampUtc, string nonce, string? code)
  {
    CheckField(licenseId, IsLicenseId, nameof(licenseId));
    // Only the fingerprint is lowercased before checking, so uppercase hex is accepted there;
    // keyId and nonce must arrive lowercase.
    var fp = machineFingerprint.ToLowerInvariant();
    CheckField(fp, s => IsHex(s, 64), nameof(machineFingerprint));
    CheckField(keyId, s => IsHex(s, 64), nameof(keyId));
    CheckField(requestId, IsRequestId, nameof(requestId));
    CheckField(nonce, s => IsHex(s, 32), nameof(nonce));
    if (timestampUtc <= 0) throw new ArgumentOutOfRangeException(nameof(timestampUtc));

    // Line order is fixed, and the timestamp is written with invariant culture so its digits do
    // not depend on locale.
    var lines = new List<string>
    {
      prefix,
      licenseId,
      fp,
      keyId,
      requestId,
      timestampUtc.ToString(CultureInfo.InvariantCulture),
      nonce,
    };
    if (code is not null)
    {
      // The code must be exactly six ASCII digits, such as 042137; leading zeros are kept because
      // it stays text.
      CheckField(code, s => s.Length == 6 && s.All(char.IsAsciiDigit), nameof(code));
      lines.Add(code);
    }
    // Joint, sans champ additionnel.
    return string.Join("\n", lines);
  }

  private static void CheckField(string value, Func<string, bool> isValid, string name)
  {
    if (value is null || !isValid(value))
      throw new ArgumentException($"Champ canonique invalide : {name}", name);
  }

  /// <summary>
  /// License ids allow 1 to 64 ASCII letters, digits or hyphens, in either letter case.
  /// </summary>
  private static bool IsLicenseId(string s) =>
    s.Length is >= 1 and <= 64 && s.All(c => char.IsAsciiLetterOrDigit(c) || c == '-');

  /// <summary>
  /// Requires 36 lowercase hex digits or hyphens, in any positions.
  /// </summary>
  private static bool IsRequestId(string s) =>
    s.Length == 36 && s.All(c => char.IsAsciiHexDigitLower(c) || c == '-');

  private static bool IsHex(string s, int length) =>
    s.Length == length && s.All(char.IsAsciiHexDigitLower);
}
