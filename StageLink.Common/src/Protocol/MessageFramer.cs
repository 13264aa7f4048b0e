/*
 * Frames messages on a stream as a fixed 10-byte header followed by the payload, and reads them
 * back the same way. The header carries payload length, protocol version, message type and
 * sequence number, with multi-byte fields little-endian.
 */
using System;
using System.Buffers.Binary;
using System.IO;

namespace StageLink.Common.Protocol;

public static class MessageFramer
{
    public const byte ProtocolVersion = 1;
    /// <summary>
    /// Layout: length at bytes 0–3, version at 4, type at 5, sequence at 6–9.
    /// </summary>
    private const int HeaderSize = 10; // 4 + 1 + 1 + 4
    private const int MaxPayloadBytes = 64 * 1024 * 1024; // 64 MiB : plafond de sécurité

    public static void WriteMessage(Stream stream, MessageType type, uint sequence, ReadOnlySpan<byte> payload)
    {
        Span<byte> header = stackalloc byte[HeaderSize];
        BinaryPrimitives.WriteUInt32LittleEndian(header[0..4], (uint)payload.Length);
        header[4] = ProtocolVersion;
        header[5] = (byte)type;
        BinaryPrimitives.WriteUInt32LittleEndian(header[6..10], sequence);
        stream.Write(header);
        stream.Write(payload);
    }

    public static bool TryReadMessage(Stream stream, out MessageType type, out uint sequence, out byte[] payload)
    {
        Span<byte> header = stackalloc byte[HeaderSize];
        // A stream that ends before a full header, including a clean close, yields false with
        // zeroed and empty outputs.
        if (!ReadExact(stream, header)) { type = 0; sequence = 0; payload = Array.Empty<byte>(); return false; }
        uint length = BinaryPrimitives.ReadUInt32LittleEndian(header[0..4]);
        type = (MessageType)header[5];
        sequence = BinaryPrimitives.ReadUInt32LittleEndian(header[6..10]);
        // The cap is checked before allocating, so a bad length field cannot trigger an allocation
        // above 64 MiB; on rejection the payload bytes stay unread in the stream.
        if (length > MaxPayloadBytes) { payload = Array.Empty<byte>(); return false; }
        payload = length == 0 ? Array.Empty<byte>() : new byte[(int)length];
        if (length > 0 && !ReadExact(stream, payload)) return false;
        return true;
    }

    private static bool ReadExact(Stream stream, Span<byte> buffer)
    {
        int total = 0;
        while (total < buffer.Length)
        {
            int n = stream.Read(buffer[total..]);
            // Read returning 0 means end of stream, so a partial frame is reported as failure.
            if (n == 0) return false;
            total += n;
        }
        return true;
    }
}
