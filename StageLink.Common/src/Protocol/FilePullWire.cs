using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;

namespace StageLink.Common.Protocol;

/// <summary>Encodage binaire des messages de navigation pull de la bibliothèque
/// de films hôte : entiers little-endian, chaînes UTF-8 préfixées par leur
/// longueur (u16).</summary>
internal static class FilePullWire
{
  /// <summary>Plafond d'entrées par listing.</summary>
  public const int MaxEntries = 2000;

  /// <summary>Plafond de jetons par chemin (anti-déni).</summary>
  public const int MaxTokens = 256;

  /// <summary>
  /// The cast keeps only the low 16 bits, so callers must keep value within 0..65535.
  /// </summary>
  public static void WriteU16(List<byte> buf, int value)
  {
    // A fresh array per value keeps the helper simple at the cost of one allocation each.
    var bytes = new byte[2];
    BinaryPrimitives.WriteUInt16LittleEndian(bytes, (ushort)value);
    buf.AddRange(bytes);
  }

  public static void WriteI32(List<byte> buf, int value)
  {
    var bytes = new byte[4];
    BinaryPrimitives.WriteInt32LittleEndian(bytes, value);
    buf.AddRange(bytes);
  }

  public static void WriteI64(List<byte> buf, long value)
  {
    var bytes = new byte[8];
    BinaryPrimitives.WriteInt64LittleEndian(bytes, value);
    buf.AddRange(bytes);
  }

  /// <summary>Chaîne UTF-8 préfixée par sa longueur en octets (u16 LE).</summary>
  public static void WriteString(List<byte> buf, string value)
  {
    // Null is written as an empty string, so a null and an empty token look the same on the wire.
    var bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
    // The limit is in UTF-8 bytes, not characters: 30000 three-byte characters are 90000 bytes and
    // fail.
    if (bytes.Length > ushort.MaxValue)
      throw new FormatException(
        $"FilePull: chaine trop longue pour un prefixe u16 ({bytes.Length} octets UTF-8, max {ushort.MaxValue}).");
    WriteU16(buf, bytes.Length);
    buf.AddRange(bytes);
  }
}
