using System;
using System.Collections.Generic;

namespace StageLink.Common.Protocol;

/// <summary>Requête de navigation pull : un pas vers un dossier, identifié
/// par son JETON opaque. Jeton vide = racine de la bibliothèque.</summary>
public readonly record struct FilePullListRequest(string DirToken)
{
  public byte[] ToBytes()
  {
    var buf = new List<byte>();
    // An empty token selects the library root and encodes as just the two bytes 00 00.
    FilePullWire.WriteString(buf, DirToken);   // jeton opaque ('' = racine)
    return buf.ToArray();
  }

  public static FilePullListRequest FromBytes(ReadOnlySpan<byte> b)
  {
    // ExpectEnd makes trailing bytes after the token an error rather than ignoring them.
    var r = new FilePullReader(b);
    string token = r.ReadString();
    r.ExpectEnd();
    return new FilePullListRequest(token);
  }
}
