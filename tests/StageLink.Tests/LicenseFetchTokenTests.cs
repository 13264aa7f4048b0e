/*
 * Checks that generated fetch tokens are 64 lowercase hex characters and differ between calls. It
 * also checks that Hash returns the lowercase hex SHA-256 of the token's ASCII bytes and refuses
 * anything else.
 */
using System.Security.Cryptography;
using System.Text;
using StageLink.Common.Security;

namespace StageLink.Tests;

/// <summary>The token the licence purchase polls with, and its hash.</summary>
public class LicenseFetchTokenTests
{
    [Fact]
    public void GeneratesLowercaseHexTokensThatHash()
    {
        var token = LicenseFetchToken.Generate();
        Assert.Matches("^[0-9a-f]{64}$", token);
        Assert.NotEqual(token, LicenseFetchToken.Generate());
        Assert.Equal(64, LicenseFetchToken.Hash(token).Length);
    }

    [Fact]
    public void HashIsLowercaseSha256OfTheAsciiToken()
    {
        var token = string.Concat(Enumerable.Repeat("0123456789abcdef", 4));
        using var sha = SHA256.Create();
        // BitConverter.ToString gives uppercase pairs split by dashes, hence the Replace and the
        // lowercasing.
        var expected = BitConverter.ToString(sha.ComputeHash(Encoding.ASCII.GetBytes(token))).Replace("-", "").ToLowerInvariant();
        Assert.Equal(expected, LicenseFetchToken.Hash(token));
    }

    /// <summary>
    /// Assert.Throws needs the exact type, so even null must raise ArgumentException itself, not
    /// ArgumentNullException. Uppercase hex is refused rather than folded to lowercase.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("0123456789abcdef")]
    [InlineData("0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF")]
    public void HashRefusesMalformedToken(string? token) =>
        Assert.Throws<ArgumentException>(() => LicenseFetchToken.Hash(token));
}
