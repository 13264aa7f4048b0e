using System;
using System.Collections.Generic;

namespace StageLink.Common.Protocol;

/// <summary>Réponse de l'hôte à une demande d'import : démarré (nombre de fichiers poussés)
/// ou erreur (code + message).</summary>
public readonly record struct FilePullStatus(
  FilePullStatusKind Kind, int FileCount, FilePullErrorCode ErrorCode, string ErrorMessage)
{
  public byte[] ToBytes()
  {
    var buf = new List<byte>();
    // Kind and ErrorCode are cast to one byte each, so their values must fit in 0..255.
    buf.Add((byte)Kind);
    FilePullWire.WriteI32(buf, FileCount);
    buf.Add((byte)ErrorCode);
    FilePullWire.WriteString(buf, ErrorMessage);
    return buf.ToArray();
  }

  public static FilePullStatus FromBytes(ReadOnlySpan<byte> b)
  {
    var r = new FilePullReader(b);
    // No range check is made here, so an unknown byte produces an undefined enum value that
    // callers must handle.
    var kind = (FilePullStatusKind)r.ReadU8();
    int count = r.ReadI32();
    var code = (FilePullErrorCode)r.ReadU8();
    string message = r.ReadString();
    r.ExpectEnd();
    return new FilePullStatus(kind, count, code, message);
  }
}
