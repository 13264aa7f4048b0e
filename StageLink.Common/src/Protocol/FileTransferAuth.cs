using System;

namespace StageLink.Common.Protocol;

/// <summary>Authentification d'une connexion de transfert de fichiers : DeviceId (16 octets)
/// suivi de la clé d'appairage (32 octets), comme AudioAuth.</summary>
public readonly record struct FileTransferAuth(Guid DeviceId, byte[] Key)
{
    public byte[] ToBytes()
    {
        var b = new byte[48];
        DeviceId.TryWriteBytes(b.AsSpan(0, 16));
        Key.CopyTo(b.AsSpan(16, 32));
        return b;
    }

    public static FileTransferAuth FromBytes(ReadOnlySpan<byte> b)
        => new(new Guid(b.Slice(0, 16).ToArray()), b.Slice(16, 32).ToArray());
}
