using System;

namespace StageLink.Common.Protocol;

/// <summary>Charge utile de AudioAuth : DeviceId (GUID 16 octets) suivi de la
/// clé de session (32 octets). Format binaire net — pas de JSON.</summary>
public readonly record struct AudioAuth(Guid DeviceId, byte[] Key)
{
  /// <summary>
  /// Key must hold at least 32 bytes; only the first 32 are copied, and a shorter key throws.
  /// </summary>
  public byte[] ToBytes()
  {
    var b = new byte[48];                            // 48 : DeviceId || Key
    DeviceId.TryWriteBytes(b.AsSpan(0, 16));         // GUID 16 octets
    Key.CopyTo(b.AsSpan(16, 32));
    return b;
  }

  /// <summary>Lit DeviceId (16 octets) puis Key (32 octets).</summary>
  public static AudioAuth FromBytes(ReadOnlySpan<byte> b)
  {
    // Input shorter than 48 bytes throws; bytes after offset 48 are ignored.
    return new AudioAuth(new Guid(b.Slice(0, 16).ToArray()), b.Slice(16, 32).ToArray());
  }
}
