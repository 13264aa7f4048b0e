using System;
using System.Buffers.Binary;

namespace StageLink.Common.Protocol;

/// <summary>Origine confirmée par l'hôte d'un glisser de sélection, en coordonnées normalisées.</summary>
public readonly record struct FileSelectionDragBeginPayload(float NormX, float NormY)
{
    public byte[] ToBytes()
    {
        byte[] b = new byte[8];
        // Floats are sent as their raw IEEE bits. No range is enforced, so values outside 0..1
        // pass through unchanged.
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(0, 4), BitConverter.SingleToInt32Bits(NormX));
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(4, 4), BitConverter.SingleToInt32Bits(NormY));
        return b;
    }

    /// <summary>
    /// Input must hold at least 8 bytes. Extra bytes are ignored.
    /// </summary>
    public static FileSelectionDragBeginPayload FromBytes(ReadOnlySpan<byte> b) => new(
        BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32LittleEndian(b[..4])),
        BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32LittleEndian(b[4..8])));
}
