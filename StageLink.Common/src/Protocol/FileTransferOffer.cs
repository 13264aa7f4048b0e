using System;
using System.Buffers.Binary;
using System.Text;

namespace StageLink.Common.Protocol;

/// <summary>Offre d'un fichier : nom (chemin relatif dans le lot, UTF-8 préfixé u16), taille (i64)
/// et nombre de fichiers du même lot encore à suivre (i32), tout en little-endian.</summary>
public readonly record struct FileTransferOffer(string FileName, long FileSize, int BatchRemaining)
{
    public byte[] ToBytes()
    {
        byte[] name = Encoding.UTF8.GetBytes(FileName);
        byte[] b = new byte[2 + name.Length + 8 + 4];
        BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(0, 2), (ushort)name.Length);
        name.CopyTo(b.AsSpan(2));
        BinaryPrimitives.WriteInt64LittleEndian(b.AsSpan(2 + name.Length, 8), FileSize);
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(10 + name.Length, 4), BatchRemaining);
        return b;
    }

    public static FileTransferOffer FromBytes(ReadOnlySpan<byte> b)
    {
        ushort len = BinaryPrimitives.ReadUInt16LittleEndian(b[..2]);
        string name = Encoding.UTF8.GetString(b.Slice(2, len));
        long size = BinaryPrimitives.ReadInt64LittleEndian(b.Slice(2 + len, 8));
        int remaining = BinaryPrimitives.ReadInt32LittleEndian(b.Slice(10 + len, 4));
        return new FileTransferOffer(name, size, remaining);
    }
}
