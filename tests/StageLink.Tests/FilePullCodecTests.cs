/*
 * Round-trips each remote-library browse message through its ToBytes and FromBytes. Each reader is
 * then given truncated, padded and over-limit input and must throw FormatException. Listing and
 * Sample supply the valid messages that the refusal tests cut or extend.
 */
using StageLink.Common.Protocol;

namespace StageLink.Tests;

/// <summary>The remote-library browse messages (FilePull*): round trips and every refusal of their reader.</summary>
public class FilePullCodecTests
{
    /// <summary>
    /// The listing has one folder and one file. The file's size, 1L &lt;&lt; 40, does not fit in 32
    /// bits and its name is accented, so both the size width and UTF-8 names are exercised. The
    /// parent token is empty whenever there is no parent.
    /// </summary>
    private static FilePullListResponse Listing(bool hasParent) => new("dir-tok", hasParent, hasParent ? "parent-tok" : "", true,
        new[] { new FilePullEntry(true, 0, "Films", "t1"), new FilePullEntry(false, 1L << 40, "scène 1.mov", "t2") });

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ListResponseRoundTrips(bool hasParent)
    {
        var sent = Listing(hasParent);
        var got = FilePullListResponse.FromBytes(sent.ToBytes());
        Assert.Equal((sent.DirToken, sent.HasParent, sent.ParentToken, sent.Truncated), (got.DirToken, got.HasParent, got.ParentToken, got.Truncated));
        // The arrays are compared element by element, which passes only if FilePullEntry compares
        // by value.
        Assert.Equal(sent.Entries, got.Entries);
    }

    [Fact]
    public void RequestAndStatusRoundTrip()
    {
        // An empty directory token must come back as an empty string.
        Assert.Equal("", FilePullListRequest.FromBytes(new FilePullListRequest("").ToBytes()).DirToken);
        // An empty token between other tokens must keep its place in the list.
        Assert.Equal(new[] { "a", "", "été" }, FilePullRequest.FromBytes(new FilePullRequest(new[] { "a", "", "été" }).ToBytes()).Tokens);
        var status = new FilePullStatus(FilePullStatusKind.Error, -1, FilePullErrorCode.InvalidOrExpiredToken, "expiré");
        Assert.Equal(status, FilePullStatus.FromBytes(status.ToBytes()));
    }

    private static (byte[] Bytes, Action<byte[]> Decode) Sample(string kind) => kind switch
    {
        "list" => (Listing(true).ToBytes(), b => FilePullListResponse.FromBytes(b)),
        "listRequest" => (new FilePullListRequest("tok").ToBytes(), b => FilePullListRequest.FromBytes(b)),
        "request" => (new FilePullRequest(new[] { "a", "b" }).ToBytes(), b => FilePullRequest.FromBytes(b)),
        _ => (new FilePullStatus(FilePullStatusKind.Started, 3, 0, "").ToBytes(), b => FilePullStatus.FromBytes(b)),
    };

    [Theory]
    [InlineData("list")]
    [InlineData("listRequest")]
    [InlineData("request")]
    [InlineData("status")]
    public void RefusesTruncatedOrTrailingBytes(string kind)
    {
        // Each decoder must consume exactly the bytes it is given, so it refuses input that is one
        // byte short, half the bytes, or one trailing zero byte longer.
        var (bytes, decode) = Sample(kind);
        Assert.Throws<FormatException>(() => decode(bytes.Take(bytes.Length - 1).ToArray()));
        Assert.Throws<FormatException>(() => decode(bytes.Take(bytes.Length / 2).ToArray()));
        Assert.Throws<FormatException>(() => decode(bytes.Concat(new byte[] { 0 }).ToArray()));
    }

    [Fact]
    public void RefusesMoreThanMaxEntriesOrTokens()
    {
        var entries = Enumerable.Repeat(new FilePullEntry(false, 1, "f", "t"), FilePullListResponse.MaxEntries + 1).ToArray();
        Assert.Throws<FormatException>(() => new FilePullListResponse("", false, "", false, entries).ToBytes());
        // Forged header: empty dir token, no parent, not truncated, count 2001.
        Assert.Throws<FormatException>(() => FilePullListResponse.FromBytes(new byte[] { 0, 0, 0, 0, 0xD1, 0x07 }));
        // FilePullWire.MaxTokens (internal) is 256.
        Assert.Throws<FormatException>(() => new FilePullRequest(Enumerable.Repeat("t", 257).ToArray()).ToBytes());
        Assert.Throws<FormatException>(() => FilePullRequest.FromBytes(new byte[] { 0x01, 0x01 }));
    }

    [Fact]
    public void StringLimitIsInUtf8Bytes()
    {
        // 65535 ASCII characters are 65535 UTF-8 bytes, the largest length a u16 prefix can state,
        // so this is the longest string that still round-trips.
        var longest = new string('a', ushort.MaxValue);
        Assert.Equal(longest, FilePullListRequest.FromBytes(new FilePullListRequest(longest).ToBytes()).DirToken);
        // 32768 two-byte characters are 65536 bytes, one over the u16 prefix.
        Assert.Throws<FormatException>(() => new FilePullListRequest(new string('é', 32768)).ToBytes());
    }
}
