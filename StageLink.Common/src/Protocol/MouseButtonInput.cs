/*
 * Encodes a mouse button event as a 10-byte payload: X and Y float bits as little-endian Int32s at
 * 0–7, then the button kind byte and a pressed flag byte.
 */
using System;
using System.Buffers.Binary;

namespace StageLink.Common.Protocol;

public readonly record struct MouseButtonInput(float NormX, float NormY, MouseButtonKind Button, bool IsDown)
{
    public byte[] ToBytes()
    {
        byte[] b = new byte[10];
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(0, 4), BitConverter.SingleToInt32Bits(NormX));
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(4, 4), BitConverter.SingleToInt32Bits(NormY));
        b[8] = (byte)Button;
        b[9] = (byte)(IsDown ? 1 : 0);
        return b;
    }

    /// <summary>
    /// Any nonzero last byte decodes as pressed, and the button byte is cast to MouseButtonKind as
    /// is.
    /// </summary>
    public static MouseButtonInput FromBytes(ReadOnlySpan<byte> b) => new(
        BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32LittleEndian(b[..4])),
        BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32LittleEndian(b[4..8])),
        (MouseButtonKind)b[8],
        b[9] != 0);
}
