using System;
using System.Buffers.Binary;
using Draretix.Net.Tun2socks.Internal.Ip;

namespace Draretix.Net.Tun2socks.Internal.Tcp;

/// <summary>
/// TCP header (RFC 9293) parser, encoder, and checksum helper.
///
/// TCP options are not interpreted here; they are exposed as a raw byte
/// window between the fixed header and the data offset.
/// </summary>
internal static class TcpHeader
{
    /// <summary>Minimum TCP header length per RFC 9293.</summary>
    public const int MinHeaderLength = 20;

    /// <summary>Maximum TCP header length (20-byte base + 40 bytes of options).</summary>
    public const int MaxHeaderLength = 60;

    /// <summary>
    /// These readers assume at least 20 bytes; call TryParse first or the slices throw.
    /// </summary>
    public static ushort SourcePort(ReadOnlySpan<byte> header)
        => BinaryPrimitives.ReadUInt16BigEndian(header[0..2]);

    public static ushort DestinationPort(ReadOnlySpan<byte> header)
        => BinaryPrimitives.ReadUInt16BigEndian(header[2..4]);

    public static uint SequenceNumber(ReadOnlySpan<byte> header)
        => BinaryPrimitives.ReadUInt32BigEndian(header[4..8]);

    public static uint AcknowledgmentNumber(ReadOnlySpan<byte> header)
        => BinaryPrimitives.ReadUInt32BigEndian(header[8..12]);

    /// <summary>
    /// Data offset (in bytes) — i.e. the length of the TCP header
    /// including options but excluding payload. RFC 9293 calls this
    /// "Data Offset" or HL (header length). We materialize it as a byte
    /// count (HL × 4) so callers can slice the header straight away.
    /// </summary>
    public static int DataOffset(ReadOnlySpan<byte> header)
        => (header[12] >> 4) * 4;

    /// <summary>TCP flags byte (<c>CWR | ECE | URG | ACK | PSH | RST | SYN | FIN</c>).</summary>
    public static TcpFlags Flags(ReadOnlySpan<byte> header)
        => (TcpFlags)header[13];

    public static ushort Window(ReadOnlySpan<byte> header)
        => BinaryPrimitives.ReadUInt16BigEndian(header[14..16]);

    public static ushort Checksum(ReadOnlySpan<byte> header)
        => BinaryPrimitives.ReadUInt16BigEndian(header[16..18]);

    public static ushort UrgentPointer(ReadOnlySpan<byte> header)
        => BinaryPrimitives.ReadUInt16BigEndian(header[18..20]);

    /// <summary>
    /// Raw bytes of the TCP options field — beyond the fixed 20-byte base.
    ///
    /// This is a <b>raw byte window only</b>. The payload offset is
    /// always <see cref="DataOffset"/>, never an assumed fixed length.
    /// </summary>
    public static ReadOnlySpan<byte> Options(ReadOnlySpan<byte> header)
        => header[MinHeaderLength..DataOffset(header)];

    /// <summary>
    /// Validates a TCP segment envelope. Returns the data offset if the
    /// segment looks well-formed; <c>0</c> (and a non-success return) if
    /// the segment is too short or malformed.
    /// </summary>
    public static bool TryParse(ReadOnlySpan<byte> segment, out int dataOffset)
    {
        dataOffset = 0;
        if (segment.Length < MinHeaderLength)
        {
            // Shorter than the fixed header means byte 12 may not exist, so the offset is not
            // read.
            return false;
        }

        dataOffset = DataOffset(segment);
        // The 4-bit field allows 0..60; values under 20 would overlap the fixed fields and a value
        // past the segment end would make Options and payload slicing throw.
        if (dataOffset < MinHeaderLength || dataOffset > MaxHeaderLength || dataOffset > segment.Length)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Encodes a minimal 20-byte TCP header (no options). Caller fills in
    /// the checksum afterwards because the pseudo-header includes IP-level
    /// context the TCP layer doesn't know about.
    /// </summary>
    public static void WriteHeader(Span<byte> header,
        ushort sourcePort,
        ushort destinationPort,
        uint sequenceNumber,
        uint acknowledgmentNumber,
        TcpFlags flags,
        ushort window,
        int dataOffset = MinHeaderLength)
    {
        // dataOffset above 60 does not fit the 4-bit field and would be truncated by the shift;
        // only the lower bound is checked here.
        if (header.Length < dataOffset || dataOffset < MinHeaderLength)
        {
            throw new ArgumentException("Header buffer too small.", nameof(header));
        }

        BinaryPrimitives.WriteUInt16BigEndian(header[0..2], sourcePort);
        BinaryPrimitives.WriteUInt16BigEndian(header[2..4], destinationPort);
        BinaryPrimitives.WriteUInt32BigEndian(header[4..8], sequenceNumber);
        BinaryPrimitives.WriteUInt32BigEndian(header[8..12], acknowledgmentNumber);
        // Stored in 32-bit words in the high nibble; 20 bytes becomes 5 << 4 = 0x50.
        header[12] = (byte)((dataOffset / 4) << 4);
        header[13] = (byte)flags;
        BinaryPrimitives.WriteUInt16BigEndian(header[14..16], window);
        // Left zero so WriteChecksum can run over the finished segment afterwards.
        header[16] = 0;
        header[17] = 0;
        // Outgoing segments never set URG, so the urgent pointer is always zero.
        BinaryPrimitives.WriteUInt16BigEndian(header[18..20], 0); // Urgent pointer (we don't support URG)
    }

    /// <summary>
    /// Computes the TCP checksum over a contiguous segment given a
    /// pseudo-header prefix and writes it into the header.
    /// </summary>
    /// <param name="segment">The TCP segment (header + payload).</param>
    /// <param name="pseudoHeader">Pseudo-header bytes (IPv4 or IPv6 layout per RFC 9293 §3.1).</param>
    public static void WriteChecksum(Span<byte> segment, ReadOnlySpan<byte> pseudoHeader)
    {
        // Zero the checksum field before summing.
        segment[16] = 0;
        // The checksum field must be zero while summing, or a stale value would be folded into the
        // new checksum.
        segment[17] = 0;

        // Pseudo-header is summed first and the segment after; an odd-length pseudo-header would
        // shift byte pairing, so it must have even length.
        var sum = InternetChecksum.Accumulate(0, pseudoHeader);
        sum = InternetChecksum.Accumulate(sum, segment);

        var checksum = InternetChecksum.Finalize(sum);
        BinaryPrimitives.WriteUInt16BigEndian(segment[16..18], checksum);
    }

    /// <summary>
    /// Verifies a TCP segment checksum. Returns <c>true</c> if the
    /// checksum over the pseudo-header and segment is correct.
    /// </summary>
    public static bool VerifyChecksum(ReadOnlySpan<byte> segment, ReadOnlySpan<byte> pseudoHeader)
    {
        // A correct segment, summed with its stored checksum in place, folds to all ones, so the
        // complemented result is zero.
        return InternetChecksum.Finalize(
            InternetChecksum.Accumulate(
                InternetChecksum.Accumulate(0, pseudoHeader), segment)
        ) == 0;
    }
}
