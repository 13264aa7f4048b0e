/*
 * Serialises a key code and its pressed state into a 5-byte payload: a little-endian Int32 code,
 * then one flag byte.
 */
using System;
using System.Buffers.Binary;

namespace StageLink.Common.Protocol;

public readonly record struct KeyInput(int VirtualKeyCode, bool IsDown)
{
    public byte[] ToBytes()
    {
        byte[] b = new byte[5];
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(0, 4), VirtualKeyCode);
        b[4] = (byte)(IsDown ? 1 : 0);
        return b;
    }

    /// <summary>
    /// Any nonzero flag byte decodes as pressed.
    /// </summary>
    public static KeyInput FromBytes(ReadOnlySpan<byte> b) => new(
        BinaryPrimitives.ReadInt32LittleEndian(b[..4]),
        b[4] != 0);
}
