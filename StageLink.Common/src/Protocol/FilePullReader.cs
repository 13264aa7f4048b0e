using System;
using System.Buffers.Binary;
using System.Text;

namespace StageLink.Common.Protocol;

/// <summary>Lecteur positionnel pour les messages pull. Rejette toute
/// lecture au-delà du payload : chaîne tronquée, octets en trop à la fin
/// -> FormatException.</summary>
internal ref struct FilePullReader
{
  /// <summary>
  /// A ref struct over a span cannot be stored on the heap, so the reader lives only within one
  /// FromBytes call.
  /// </summary>
  private readonly ReadOnlySpan<byte> _b;
  private int _pos;

  public FilePullReader(ReadOnlySpan<byte> b) { _b = b; _pos = 0; }

  public int Remaining => _b.Length - _pos;

  public byte ReadU8()
  {
    // Every read checks Remaining first, so a truncated payload throws FormatException instead of
    // IndexOutOfRange.
    if (Remaining < 1) throw new FormatException("FilePull: payload tronque (u8).");
    return _b[_pos++];
  }

  public int ReadU16()
  {
    if (Remaining < 2) throw new FormatException("FilePull: payload tronque (u16).");
    ushort v = BinaryPrimitives.ReadUInt16LittleEndian(_b.Slice(_pos, 2));
    _pos += 2; return v;
  }

  public int ReadI32()
  {
    if (Remaining < 4) throw new FormatException("FilePull: payload tronque (i32).");
    int v = BinaryPrimitives.ReadInt32LittleEndian(_b.Slice(_pos, 4));
    _pos += 4; return v;
  }

  public long ReadI64()
  {
    if (Remaining < 8) throw new FormatException("FilePull: payload tronque (i64).");
    long v = BinaryPrimitives.ReadInt64LittleEndian(_b.Slice(_pos, 8));
    _pos += 8; return v;
  }

  /// <summary>Chaîne UTF-8 préfixée par sa longueur en OCTETS (u16 LE) ; rejette les
  /// déclarations qui dépassent le payload réel.</summary>
  public string ReadString()
  {
    // The length prefix counts bytes, matching WriteString; a prefix of 5 with 3 bytes left
    // throws.
    int len = ReadU16();
    if (Remaining < len)
      throw new FormatException("FilePull: chaine tronquee (longueur declaree > donnees disponibles).");
    // Invalid UTF-8 is decoded with replacement characters rather than failing.
    string s = Encoding.UTF8.GetString(_b.Slice(_pos, len));
    _pos += len; return s;
  }

  /// <summary>Jette si des octets subsistent après la fin attendue du message.</summary>
  public void ExpectEnd()
  {
    // Strict end check: any leftover byte, even one, rejects the whole message.
    if (Remaining != 0)
      throw new FormatException($"FilePull: {Remaining} octet(s) en trop apres la fin du message.");
  }
}
