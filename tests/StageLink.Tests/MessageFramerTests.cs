/*
 * Writes two frames into a MemoryStream and reads them back. It then checks that a cut stream or
 * an oversized length makes TryReadMessage return false.
 */
using StageLink.Common.Protocol;

namespace StageLink.Tests;

/// <summary>The frame every TCP channel carries: round trip, and the reader's refusals.</summary>
public class MessageFramerTests
{
    private static byte[] Frames()
    {
        var stream = new MemoryStream();
        MessageFramer.WriteMessage(stream, MessageType.PairingHello, 7, new byte[] { 1, 2, 3 });
        // The largest sequence number together with an empty payload covers both edge values at
        // once.
        MessageFramer.WriteMessage(stream, MessageType.Ping, uint.MaxValue, ReadOnlySpan<byte>.Empty);
        return stream.ToArray();
    }

    [Fact]
    public void RoundTripsMessagesUntilCleanEnd()
    {
        var stream = new MemoryStream(Frames());
        Assert.True(MessageFramer.TryReadMessage(stream, out var type, out var sequence, out var payload));
        Assert.Equal((MessageType.PairingHello, 7u), (type, sequence));
        Assert.Equal(new byte[] { 1, 2, 3 }, payload);
        Assert.True(MessageFramer.TryReadMessage(stream, out type, out sequence, out payload));
        Assert.Equal((MessageType.Ping, uint.MaxValue, 0), (type, sequence, payload.Length));
        // At a clean end, with no bytes left, the reader returns false just as it does for a
        // broken frame.
        Assert.False(MessageFramer.TryReadMessage(stream, out _, out _, out _));
    }

    [Theory]
    [InlineData(5)]  // inside the 10-byte header
    [InlineData(12)] // inside the first payload
    public void RefusesTruncatedStream(int keptBytes)
    {
        // 12 bytes are the 10-byte header plus two of the first payload's three bytes.
        var stream = new MemoryStream(Frames().Take(keptBytes).ToArray());
        Assert.False(MessageFramer.TryReadMessage(stream, out _, out _, out _));
    }

    [Fact]
    public void RefusesLengthOver64MiB()
    {
        var frame = Frames();
        // 64 MiB + 1 is written over the first four bytes, where the length field sits. After the
        // refusal, the reader must report an empty payload.
        BitConverter.GetBytes(64 * 1024 * 1024 + 1).CopyTo(frame, 0);
        Assert.False(MessageFramer.TryReadMessage(new MemoryStream(frame), out _, out _, out var payload));
        Assert.Empty(payload);
    }
}
