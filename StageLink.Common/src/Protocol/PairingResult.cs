/*
 * Encodes and decodes a pairing result in a fixed layout: status byte, key-present byte, 32 key
 * bytes (zeros when there is no key), a little-endian uint16 message length, then the UTF-8
 * message.
 */
using System.Buffers.Binary;
using System.Text;

namespace StageLink.Common.Protocol;

/// <summary>Résultat de pairing : status + clé éventuelle (32 octets) + message.</summary>
public readonly record struct PairingResult(PairingStatus Status, byte[]? Key, string Message)
{
    public bool KeyPresent => Key is not null;

    public byte[] ToBytes()
    {
        var msg = Encoding.UTF8.GetBytes(Message);
        // The header is always 36 bytes, so "OK" gives 38. A key longer than 32 bytes makes the
        // copy throw.
        var buf = new byte[1 + 1 + 32 + 2 + msg.Length];
        buf[0] = (byte)Status;
        buf[1] = (byte)(KeyPresent ? 1 : 0);
        if (Key is not null) Key.CopyTo(buf.AsSpan(2, 32));
        BinaryPrimitives.WriteUInt16LittleEndian(buf.AsSpan(34, 2), (ushort)msg.Length);
        msg.CopyTo(buf.AsSpan(36));
        return buf;
    }

    public static PairingResult FromBytes(ReadOnlySpan<byte> b)
    {
        var status = (PairingStatus)b[0];
        byte[]? key = b[1] != 0 ? b.Slice(2, 32).ToArray() : null;
        var len = BinaryPrimitives.ReadUInt16LittleEndian(b.Slice(34, 2));
        var msg = Encoding.UTF8.GetString(b.Slice(36, len));
        return new PairingResult(status, key, msg);
    }
}
