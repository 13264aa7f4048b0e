using System;
using System.Collections.Generic;

namespace StageLink.Common.Protocol;

/// <summary>Une entrée de listing pull : drapeau dossier, taille, nom affiché
/// et jeton opaque identifiant l'entrée.</summary>
public readonly record struct FilePullEntry(bool IsDir, long Size, string Name, string Token);

/// <summary>Listing pull RETOURNÉ PAR L'HÔTE : jeton du dossier listé,
/// présence/jeton du parent (<c>HasParent</c> + <c>ParentToken</c>), drapeau
/// d'overflow (<c>Truncated</c>) ET entrées, au plus <see cref="MaxEntries"/>.</summary>
public readonly record struct FilePullListResponse(
  string DirToken, bool HasParent, string ParentToken, bool Truncated,
  IReadOnlyList<FilePullEntry> Entries)
{
  /// <summary>Plafond DUR d'entrées par listing.</summary>
  public const int MaxEntries = 2000;

  public byte[] ToBytes()
  {
    // Borne DURE avant encodage : le receveur refuse toute trame > MaxEntries.
    var entries = Entries ?? Array.Empty<FilePullEntry>();
    // Checked before writing, so an oversized listing throws and never produces a frame the reader
    // would reject.
    if (entries.Count > MaxEntries)
      throw new FormatException(
        $"FilePull: {entries.Count} entrees > MAX_ENTRIES ({MaxEntries}).");
    var buf = new List<byte>();
    FilePullWire.WriteString(buf, DirToken);          // jeton du dossier listé
    // The parent token is written only when HasParent is true; otherwise ParentToken is not sent
    // at all.
    buf.Add((byte)(HasParent ? 1 : 0));                // présence parent
    if (HasParent)
      FilePullWire.WriteString(buf, ParentToken);      // jeton du parent
    buf.Add((byte)(Truncated ? 1 : 0));                // overflow MAX_ENTRIES
    // The count goes in a u16; MaxEntries keeps it well below 65535.
    FilePullWire.WriteU16(buf, entries.Count);
    foreach (var e in entries)
    {
      buf.Add((byte)(e.IsDir ? 1 : 0));
      FilePullWire.WriteI64(buf, e.Size);
      FilePullWire.WriteString(buf, e.Name);
      FilePullWire.WriteString(buf, e.Token);
    }
    return buf.ToArray();
  }

  /// <summary>
  /// Fields are read in exactly the order ToBytes writes them; any change must be made on both
  /// sides.
  /// </summary>
  public static FilePullListResponse FromBytes(ReadOnlySpan<byte> b)
  {
    var r = new FilePullReader(b);
    string dirToken  = r.ReadString();
    bool hasParent   = r.ReadU8() != 0;
    // Without a parent the token decodes as empty, so an empty ParentToken cannot tell absence
    // from an empty token.
    string parentTok = hasParent ? r.ReadString() : string.Empty;
    bool truncated   = r.ReadU8() != 0;
    int count = r.ReadU16();
    // Checked before allocating, so a forged count cannot force a large list; at most 2000
    // entries.
    if (count > MaxEntries)
      throw new FormatException($"FilePull: entryCount {count} > MAX_ENTRIES ({MaxEntries}).");
    var entries = new List<FilePullEntry>(count);
    for (int i = 0; i < count; i++)
    {
      // Only the low bit marks a directory, whereas the header flags treat any nonzero byte as
      // true.
      bool isDir = (r.ReadU8() & 0x01) != 0;
      long size  = r.ReadI64();
      string name = r.ReadString();
      string token = r.ReadString();
      entries.Add(new FilePullEntry(isDir, size, name, token));
    }
    r.ExpectEnd();
    return new FilePullListResponse(dirToken, hasParent, parentTok, truncated, entries);
  }
}
