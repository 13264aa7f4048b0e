using System.Numerics;

namespace StageLink.Client
{
    /// <summary>
    /// Compat shims for net48 that only the Control needs, as C# 14 extension members (Common's
    /// NetCompat holds the shared ones).
    /// </summary>
    internal static class ClientCompat
    {
        extension(nint value)
        {
            /// <summary>IntPtr.ToInt64, which C# hides on nint where the runtime predates numeric IntPtr.</summary>
            public long ToInt64() => value;
        }

        extension(BitOperations)
        {
            /// <summary>Number of bits set.</summary>
            public static int PopCount(uint value)
            {
                int count = 0;
                for (; value != 0; value &= value - 1) count++;
                return count;
            }
        }
    }
}
