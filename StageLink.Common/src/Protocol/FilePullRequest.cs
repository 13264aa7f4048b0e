using System;
using System.Collections.Generic;

namespace StageLink.Common.Protocol;

/// <summary>Demande d'import pull : les JETONS opaques des entrées choisies, au plus
/// <see cref="FilePullWire.MaxTokens"/>.</summary>
public readonly record struct FilePullRequest(IReadOnlyList<string> Tokens)
{
  /// <summary>
  /// Layout: u16 count, then each token as a length-prefixed UTF-8 string. Null Tokens send a count
  /// of zero.
  /// </summary>
  public byte[] ToBytes()
  {
    var tokens = Tokens ?? Array.Empty<string>();
    if (tokens.Count > FilePullWire.MaxTokens)
      throw new FormatException($"FilePull: {tokens.Count} jetons > MAX_TOKENS ({FilePullWire.MaxTokens}).");
    var buf = new List<byte>();
    FilePullWire.WriteU16(buf, tokens.Count);
    foreach (var t in tokens)
      FilePullWire.WriteString(buf, t);
    return buf.ToArray();
  }

  public static FilePullRequest FromBytes(ReadOnlySpan<byte> b)
  {
    var r = new FilePullReader(b);
    // The count is checked before the list is allocated, so a forged value reserves at most 256
    // slots.
    int count = r.ReadU16();
    if (count > FilePullWire.MaxTokens)
      throw new FormatException($"FilePull: tokenCount {count} > MAX_TOKENS ({FilePullWire.MaxTokens}).");
    var tokens = new List<string>(count);
    for (int i = 0; i < count; i++)
      tokens.Add(r.ReadString());
    r.ExpectEnd();
    return new FilePullRequest(tokens);
  }
}
