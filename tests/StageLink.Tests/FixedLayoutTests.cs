/*
 * Builds each pairing, channel-auth and file-transfer message, reads it back with FromBytes, and
 * checks the fields and, for some layouts, the exact byte length. Device and Key are shared by
 * every test, and Key is simply the bytes 1 to 32.
 */
using StageLink.Common.Protocol;

namespace StageLink.Tests;

/// <summary>The fixed binary layouts both peers build and read: pairing, channel auth and file transfer.</summary>
public class FixedLayoutTests
{
    private static readonly Guid Device = Guid.NewGuid();
    private static readonly byte[] Key = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void PairingMessagesCarryKeyOnlyWhenPresent(bool withKey)
    {
        // A null key exercises the absent-key path of both PairingHello and PairingResult.
        var key = withKey ? Key : null;
        var hello = PairingHello.FromBytes(new PairingHello(Device, key, "Régie").ToBytes());
        Assert.Equal((Device, "Régie"), (hello.DeviceId, hello.DeviceName));
        Assert.Equal(key, hello.Key);

        var bytes = new PairingResult(PairingStatus.Approved, key, "Appairé").ToBytes();
        Assert.Equal(36 + 8, bytes.Length); // the key slot is there even without a key
        var result = PairingResult.FromBytes(bytes);
        Assert.Equal((PairingStatus.Approved, withKey, "Appairé"), (result.Status, result.KeyPresent, result.Message));
        Assert.Equal(key, result.Key);
    }

    [Fact]
    public void OtherLayoutsRoundTrip()
    {
        Assert.Equal(new PairingCodeSubmit(Device, "042137"), PairingCodeSubmit.FromBytes(new PairingCodeSubmit(Device, "042137").ToBytes()));

        var video = new VideoAuth(Device, Key).ToBytes();
        // 48 is a 16-byte Guid plus the 32-byte key, so VideoAuth holds nothing beyond those two
        // fields.
        Assert.Equal(48, video.Length);
        Assert.Equal(Device, VideoAuth.FromBytes(video).DeviceId);
        Assert.Equal(Key, VideoAuth.FromBytes(video).Key);
        var audio = AudioAuth.FromBytes(new AudioAuth(Device, Key).ToBytes());
        Assert.Equal(Device, audio.DeviceId);
        Assert.Equal(Key, audio.Key);

        // 5,000,000,000 exceeds both int and uint, so the size must survive as a 64-bit value.
        var offer = new FileTransferOffer("lot/scène 2.wav", 5_000_000_000, 3);
        Assert.Equal(offer, FileTransferOffer.FromBytes(offer.ToBytes()));
        // A failed result with an accented reason must compare equal after the round trip.
        var ack = new FileTransferResult(false, "Disque plein");
        Assert.Equal(ack, FileTransferResult.FromBytes(ack.ToBytes()));
    }
}
