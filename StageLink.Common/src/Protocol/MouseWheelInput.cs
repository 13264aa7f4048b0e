/*
 * Carries a wheel delta as a 4-byte little-endian signed integer payload.
 */
using System;
using System.Buffers.Binary;

namespace StageLink.Common.Protocol;

public readonly record struct MouseWheelInput(int Delta)
{
    public byte[] ToBytes()
    {
        byte[] b = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(b, Delta);
        return b;
    }

    /// <summary>
    /// Reads the first four bytes of the span.
    /// </summary>
    public static MouseWheelInput FromBytes(ReadOnlySpan<byte> b) => new(BinaryPrimitives.ReadInt32LittleEndian(b));
}
