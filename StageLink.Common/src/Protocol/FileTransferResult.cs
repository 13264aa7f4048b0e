using System;
using System.Buffers.Binary;
using System.Text;

namespace StageLink.Common.Protocol;

/// <summary>Résultat d'un fichier reçu : accepté (1 octet) puis message UTF-8 préfixé u16.</summary>
public readonly record struct FileTransferResult(bool Accepted, string Message)
{
    public byte[] ToBytes()
    {
        var msg = Encoding.UTF8.GetBytes(Message ?? "");
        // Example: accepted with the message "OK" gives 1 + 2 + 2 = 5 bytes.
        var b = new byte[1 + 2 + msg.Length];
        b[0] = (byte)(Accepted ? 1 : 0);
        BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(1, 2), (ushort)msg.Length);
        msg.CopyTo(b.AsSpan(3));
        return b;
    }

    public static FileTransferResult FromBytes(ReadOnlySpan<byte> b)
    {
        var len = BinaryPrimitives.ReadUInt16LittleEndian(b.Slice(1, 2));
        // Any nonzero first byte reads as accepted.
        return new FileTransferResult(b[0] != 0, Encoding.UTF8.GetString(b.Slice(3, len)));
    }
}
