/*
 * Uses the whole payload as UTF-8 text, with no length prefix or terminator.
 */
using System;
using System.Text;

namespace StageLink.Common.Protocol;

public readonly record struct TextInput(string Text)
{
    public byte[] ToBytes() => Encoding.UTF8.GetBytes(Text);

    public static TextInput FromBytes(ReadOnlySpan<byte> b) => new(Encoding.UTF8.GetString(b));
}
