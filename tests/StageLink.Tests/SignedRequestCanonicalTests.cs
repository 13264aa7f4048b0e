/*
 * Checks the exact newline-joined text that each kind of signed request produces. It also checks
 * that a bad value in any field is refused with an ArgumentException naming that field.
 */
using StageLink.Common.Security;

namespace StageLink.Tests;

/// <summary>The exact text the client signs and the Host rebuilds to verify.</summary>
public class SignedRequestCanonicalTests
{
    private const string Lic = "LIC-2024-Ab9";
    private const string Key = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
    private const string Req = "3f2a9c1e-7b4d-4e8a-9c0f-1a2b3c4d5e6f";
    private const string Nonce = "00112233445566778899aabbccddeeff";

    [Fact]
    public void BuildsExactTextOfEachKind()
    {
        // The fingerprint is passed in uppercase yet appears in lowercase in the expected body, so
        // the builder lowercases it, while an uppercase keyId is refused below.
        var fingerprint = Key.ToUpperInvariant();
        var body = $"{Lic}\n{Key}\n{Key}\n{Req}\n1700000000\n{Nonce}";
        Assert.Equal($"STAGELINK-PAIRING-MAIL-V1\n{body}\n042137",
            SignedRequestCanonical.PairingMail(Lic, fingerprint, Key, Req, 1700000000, Nonce, "042137"));
        Assert.Equal($"STAGELINK-IDENTITY-REGISTER-REQUEST-V1\n{body}",
            SignedRequestCanonical.RegisterRequest(Lic, fingerprint, Key, Req, 1700000000, Nonce));
        Assert.Equal($"STAGELINK-IDENTITY-REGISTER-CONFIRM-V1\n{body}\n999999",
            SignedRequestCanonical.RegisterConfirm(Lic, fingerprint, Key, Req, 1700000000, Nonce, "999999"));
    }

    /// <summary>
    /// Hex that is too short or too long, an uppercase keyId or requestId, a zero timestamp, and a
    /// code of five digits or holding a letter are all refused.
    /// </summary>
    [Theory]
    [InlineData("licenseId", null)]
    [InlineData("licenseId", "LIC 2024")]
    [InlineData("machineFingerprint", "0123456789abcdef")]
    [InlineData("keyId", "0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF")]
    [InlineData("requestId", "3F2A9C1E-7B4D-4E8A-9C0F-1A2B3C4D5E6F")]
    [InlineData("nonce", "00112233445566778899aabbccddeeff00")]
    [InlineData("timestampUtc", "0")]
    [InlineData("code", "04213")]
    [InlineData("code", "04213a")]
    public void RefusesInvalidField(string field, string? value)
    {
        // Every field starts valid and only the one under test is replaced, so ParamName shows
        // which check fired. ThrowsAny also admits subtypes such as ArgumentNullException for the
        // null licenseId.
        var f = new Dictionary<string, string?>
        {
            ["licenseId"] = Lic, ["machineFingerprint"] = Key, ["keyId"] = Key, ["requestId"] = Req,
            ["timestampUtc"] = "1700000000", ["nonce"] = Nonce, ["code"] = "042137",
        };
        f[field] = value;
        var error = Assert.ThrowsAny<ArgumentException>(() => SignedRequestCanonical.PairingMail(f["licenseId"],
            f["machineFingerprint"], f["keyId"], f["requestId"], long.Parse(f["timestampUtc"]), f["nonce"], f["code"]));
        Assert.Equal(field, error.ParamName);
    }
}
