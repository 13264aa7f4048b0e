/*
 * Converts the audio format descriptor to a fixed 13-byte block and back: three little-endian
 * 32-bit integers at offsets 0, 4 and 8, then one flag byte at 12, which FromBytes reads at the
 * same offsets.
 */
using System;
using System.Buffers.Binary;

namespace StageLink.Common.Protocol;

/// <summary>Format-info du flux audio, AVANT les données PCM.</summary>
public readonly record struct AudioFormatInfo(
  int  SampleRate,     // Hz
  int  Channels,
  int  BitsPerSample,
  bool IsIeeeFloat)    // true = float
{
  public byte[] ToBytes()
  {
    var b = new byte[13];                            // 13 : i32 || i32 || i32 || u8
    BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(0, 4), SampleRate);
    BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(4, 4), Channels);
    BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(8, 4), BitsPerSample);
    b[12] = (byte)(IsIeeeFloat ? 1 : 0);
    return b;
  }

  public static AudioFormatInfo FromBytes(ReadOnlySpan<byte> b)
  {
    int sr  = BinaryPrimitives.ReadInt32LittleEndian(b.Slice(0, 4));
    int ch  = BinaryPrimitives.ReadInt32LittleEndian(b.Slice(4, 4));
    int bps = BinaryPrimitives.ReadInt32LittleEndian(b.Slice(8, 4));
    // Any nonzero byte counts as float, though ToBytes writes only 0 or 1.
    bool flt = b[12] != 0;
    return new AudioFormatInfo(sr, ch, bps, flt);
  }
}
