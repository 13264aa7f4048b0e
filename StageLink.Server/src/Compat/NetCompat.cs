// The Host alone needs these: Windows Forms and System.Threading both name a Timer, and
// PairingManager's expiry timer is the threading one.
global using Timer = System.Threading.Timer;
// The Host reuses the Control's Media Foundation start/stop guard (compiled in as a linked file).
global using MediaFoundationRuntime = StageLink.Client.Decoding.MediaFoundationRuntime;

using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace System.Windows.Forms
{
    /// <summary>The .NET WinForms DPI modes Program asks for; on .NET Framework the manifest decides.</summary>
    internal enum HighDpiMode
    {
        DpiUnaware,
        SystemAware,
        PerMonitor,
        PerMonitorV2,
        DpiUnawareGdiScaled,
    }
}

namespace System
{
    /// <summary>Newer .NET members the Host's lines call, for net48 (C# 14 extension members).</summary>
    internal static class ServerCompat
    {
        extension<TKey, TValue>(ConcurrentDictionary<TKey, TValue> dictionary)
        {
            /// <summary>Removes the entry only while the key still maps to that value.</summary>
            public bool TryRemove(KeyValuePair<TKey, TValue> item)
                => ((ICollection<KeyValuePair<TKey, TValue>>)dictionary).Remove(item);
        }

        extension(SocketOptionName)
        {
            // The Winsock values of TCP_KEEPIDLE, TCP_KEEPINTVL and TCP_KEEPCNT.
            public static SocketOptionName TcpKeepAliveTime => (SocketOptionName)3;
            public static SocketOptionName TcpKeepAliveInterval => (SocketOptionName)17;
            public static SocketOptionName TcpKeepAliveRetryCount => (SocketOptionName)16;
        }

        extension(Application)
        {
            /// <summary>.NET Framework takes its DPI mode from the manifest: nothing is changed here.</summary>
            public static bool SetHighDpiMode(HighDpiMode highDpiMode) => false;
        }

        extension(Interlocked)
        {
            public static long Read(in long location) => Interlocked.CompareExchange(ref Unsafe.AsRef(in location), 0, 0);
        }

        extension(RSA rsa)
        {
            /// <summary>Imports a "PUBLIC KEY" PEM block (an RSA SubjectPublicKeyInfo).</summary>
            public void ImportFromPem(ReadOnlySpan<char> input)
            {
                var der = Convert.FromBase64String(string.Concat(input.ToString().Split('\n')
                    .Select(line => line.Trim()).Where(line => !line.StartsWith("-----", StringComparison.Ordinal))));
                var pos = 0;
                Enter(der, ref pos, 0x30);
                pos += Enter(der, ref pos, 0x30);
                Enter(der, ref pos, 0x03);
                pos++;
                Enter(der, ref pos, 0x30);
                var modulus = Integer(der, ref pos);
                rsa.ImportParameters(new RSAParameters { Modulus = modulus, Exponent = Integer(der, ref pos) });
            }
        }

        /// <summary>Reads a DER tag and length, leaving pos at the content; returns its length.</summary>
        private static int Enter(byte[] der, ref int pos, byte tag)
        {
            if (der[pos++] != tag) throw new CryptographicException("PEM: unexpected DER tag.");
            int length = der[pos++];
            if (length >= 0x80)
            {
                var count = length & 0x7F;
                for (length = 0; count > 0; count--) length = (length << 8) | der[pos++];
            }
            return length;
        }

        private static byte[] Integer(byte[] der, ref int pos)
        {
            var length = Enter(der, ref pos, 0x02);
            var value = der.Skip(pos).Take(length).SkipWhile(b => b == 0).ToArray();
            pos += length;
            return value;
        }
    }
}
