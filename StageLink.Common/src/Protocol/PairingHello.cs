/*
 * Encodes a pairing greeting: 16-byte device Guid, a key-present flag byte, a 32-byte key slot
 * left zeroed when there is no key, a little-endian UInt16 name length, then the UTF-8 name.
 */
using System;
using System.Buffers.Binary;
using System.Text;

namespace StageLink.Common.Protocol;

public readonly record struct PairingHello(Guid DeviceId, byte[]? Key, string DeviceName)
{
    public byte[] ToBytes()
    {
        byte[] name = Encoding.UTF8.GetBytes(DeviceName);
        byte[] b = new byte[16 + 1 + 32 + 2 + name.Length];
        DeviceId.TryWriteBytes(b.AsSpan(0, 16));
        b[16] = (byte)(Key is null ? 0 : 1);
        Key?.CopyTo(b.AsSpan(17, 32));
        // The prefix counts UTF-8 bytes, not characters; for example "Café" gives 5.
        BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(49, 2), (ushort)name.Length);
        name.CopyTo(b.AsSpan(51));
        return b;
    }

    public static PairingHello FromBytes(ReadOnlySpan<byte> b)
    {
        var id = new Guid(b[..16].ToArray());
        // The key slot is read only when the flag is nonzero; otherwise its 32 bytes are skipped.
        byte[]? key = b[16] != 0 ? b[17..49].ToArray() : null;
        ushort len = BinaryPrimitives.ReadUInt16LittleEndian(b[49..51]);
        string name = Encoding.UTF8.GetString(b.Slice(51, len));
        return new PairingHello(id, key, name);
    }
}
