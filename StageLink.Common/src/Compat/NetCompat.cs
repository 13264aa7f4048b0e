namespace System;

/// <summary>
/// Compat shims for net48: the few newer APIs that the code calls and that neither net48 nor
/// Polyfill provide, as C# 14 extension members. Public, so the programs that reference Common
/// share them rather than write them again.
/// </summary>
public static class NetCompat
{
    extension(Guid guid)
    {
        /// <summary>Writes the 16 bytes of ToByteArray's order; false when the span is too short.</summary>
        public bool TryWriteBytes(Span<byte> destination)
        {
            if (destination.Length < 16) return false;
            guid.ToByteArray().CopyTo(destination);
            return true;
        }
    }
}
