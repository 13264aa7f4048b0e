/*
 * Each record here turns into a fixed-size byte block and back. The video token is 48 bytes: the
 * device id, then the key. The settings and format records each hold two little-endian int32
 * values in 8 bytes.
 */
using System.Buffers.Binary;

namespace StageLink.Common.Protocol;

/// <summary>
/// Jeton d'authentification du flux vidéo (48 octets) : l'id de l'appareil (16) puis la clé (32).
/// </summary>
public readonly record struct VideoAuth(Guid DeviceId, byte[] Key)
{
    public byte[] ToBytes()
    {
        var b = new byte[48];
        // TryWriteBytes and the Guid(byte[]) constructor on the decode side use the same byte
        // order, so the id survives a round trip.
        DeviceId.TryWriteBytes(b.AsSpan(0, 16));
        Key.CopyTo(b.AsSpan(16, 32));
        return b;
    }

    /// <summary>
    /// Only the first 48 bytes are read and any extra is ignored. A shorter span makes Slice throw.
    /// </summary>
    public static VideoAuth FromBytes(ReadOnlySpan<byte> b) => new(new Guid(b.Slice(0, 16).ToArray()), b.Slice(16, 32).ToArray());
}

/// <summary>Changement de réglages : FPS (4, int32) + bitrate en bit/s (4, int32). 8 octets LE.</summary>
public readonly record struct SettingsChangeInput(int Fps, int BitrateBps)
{
    public byte[] ToBytes()
    {
        var b = new byte[8];
        // For example, 30 fps and 8,000,000 bit/s give 1E 00 00 00 followed by 00 12 7A 00.
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(0, 4), Fps);
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(4, 4), BitrateBps);
        return b;
    }

    public static SettingsChangeInput FromBytes(ReadOnlySpan<byte> b)
        => new(BinaryPrimitives.ReadInt32LittleEndian(b.Slice(0, 4)),
               BinaryPrimitives.ReadInt32LittleEndian(b.Slice(4, 4)));
}

/// <summary>Info du format vidéo (8 octets int32[2]).</summary>
public readonly record struct VideoFormatInfo(int Width, int Height)
{
    public byte[] ToBytes()
    {
        var b = new byte[8];
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(0, 4), Width);
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(4, 4), Height);
        return b;
    }

    /// <summary>
    /// For example, 1920×1080 arrives as 80 07 00 00 then 38 04 00 00.
    /// </summary>
    public static VideoFormatInfo FromBytes(ReadOnlySpan<byte> bytes)
    {
        var w = BinaryPrimitives.ReadInt32LittleEndian(bytes.Slice(0, 4));
        var h = BinaryPrimitives.ReadInt32LittleEndian(bytes.Slice(4, 4));
        return new VideoFormatInfo(w, h);
    }
}
