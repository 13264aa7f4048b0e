/*
 * Sends a device identifier and pairing code as 22 bytes: the Guid's 16 bytes, then the code as
 * six ASCII characters.
 */
using System;
using System.Text;

namespace StageLink.Common.Protocol;

public readonly record struct PairingCodeSubmit(Guid DeviceId, string Code)
{
    public byte[] ToBytes()
    {
        byte[] b = new byte[16 + 6];
        DeviceId.TryWriteBytes(b.AsSpan(0, 16));
        // The code is space-padded or truncated to exactly six characters; FromBytes trims that
        // padding back off.
        Encoding.ASCII.GetBytes(Code.PadRight(6).Substring(0, 6)).CopyTo(b.AsSpan(16, 6));
        return b;
    }

    public static PairingCodeSubmit FromBytes(ReadOnlySpan<byte> b) =>
        new(new Guid(b[..16].ToArray()), Encoding.ASCII.GetString(b.Slice(16, 6)).Trim());
}
