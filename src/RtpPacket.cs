/*
 * Parses an RTP packet from a received datagram without copying it. The result's Offset and Length
 * index the payload inside the original bytes.
 */
using System;
using System.Buffers.Binary;

namespace Galvonix.RtpPlay;

/// <summary>A parsed RTP header and payload. The CSRC list is skipped.</summary>
internal readonly record struct RtpPacket(byte PayloadType, ushort Sequence, uint Timestamp, uint Ssrc, int Offset, int Length)
{
    public static bool TryRead(ReadOnlySpan<byte> bytes, out RtpPacket packet)
    {
        packet = default;
        // The top two bits hold the version, which must be 2.
        if (bytes.Length < 12 || bytes[0] >> 6 != 2) return false;
        // This skips the CSRC list: the low four bits give a count of 4-byte entries.
        int offset = 12 + (bytes[0] & 0xF) * 4;
        if (offset > bytes.Length) return false;
        if ((bytes[0] & 0x10) != 0)
        {
            if (bytes.Length - offset < 4) return false;
            // The extension's length, in 4-byte words, is at offset + 2 of its 4-byte header.
            offset += 4 + 4 * BinaryPrimitives.ReadUInt16BigEndian(bytes[(offset + 2)..]);
        }
        int end = bytes.Length;
        if ((bytes[0] & 0x20) != 0)
        {
            // The last byte counts the padding bytes. A count larger than the packet makes end
            // smaller than offset, so the next check rejects it.
            int padding = bytes[^1];
            if (padding == 0) return false;
            end -= padding;
        }
        // This rejects empty payloads and extensions that run past the data.
        if (offset >= end) return false;
        packet = new((byte)(bytes[1] & 0x7F), BinaryPrimitives.ReadUInt16BigEndian(bytes[2..]),
            BinaryPrimitives.ReadUInt32BigEndian(bytes[4..]), BinaryPrimitives.ReadUInt32BigEndian(bytes[8..]),
            offset, end - offset);
        return true;
    }
}
