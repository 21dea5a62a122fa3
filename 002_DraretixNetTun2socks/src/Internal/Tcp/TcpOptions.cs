using System;
using System.Buffers.Binary;

namespace Draretix.Net.Tun2socks.Internal.Tcp;

/// <summary>
/// Parsing and serialization of the TCP options block (RFC 9293 §3.1).
///
/// The only option Draretix reads today is Maximum Segment Size, advertised by the
/// peer on SYN and SYN-ACK segments. We deliberately do not emit window scale,
/// timestamps, SACK, or SACK-permitted.
/// </summary>
internal static class TcpOptions
{
    /// <summary>
    /// Default MSS assumed when a SYN fails to advertise one (RFC 1122 §4.2.2.6):
    /// the IPv4 minimum reassembly size (576) minus IPv4 and TCP headers (40).
    /// </summary>
    public const ushort DefaultMssV4 = 536;

    /// <summary>
    /// Default MSS assumed when a SYN fails to advertise one over IPv6 (RFC 9293 §3.7.1):
    /// the IPv6 minimum MTU (1280) minus IPv6 and TCP headers (60).
    /// </summary>
    public const ushort DefaultMssV6 = 1220;

    private const byte KindEndOfList = 0;
    private const byte KindNoOp = 1;
    private const byte KindMaxSegmentSize = 2;

    /// <summary>
    /// Walks the option bytes once looking for the MSS option. If the option is
    /// absent or the block is malformed, returns <paramref name="fallback"/>.
    /// </summary>
    public static ushort GetMss(ReadOnlySpan<byte> options, ushort fallback)
    {
        // Offset of the current option's kind byte; every step either advances it or stops the
        // walk, so the loop cannot spin.
        var i = 0;

        while (i < options.Length)
        {
            var kind = options[i];

            if (kind == KindEndOfList)
                break;

            if (kind == KindNoOp)
            {
                i++;
                continue;
            }

            // Any kind other than EOL or NOP must be followed by a length byte, so a kind in the
            // last byte means the block is truncated.
            if (i + 1 >= options.Length)
                break;

            var length = options[i + 1];

            // The length counts the kind and length bytes, so anything below 2 would leave i
            // stuck, and a length past the end would overrun the span; both are treated as
            // malformed.
            if (length < 2 || i + length > options.Length)
                break;

            // An MSS option of any other length is skipped like an unknown option rather than
            // read.
            if (kind == KindMaxSegmentSize && length == 4)
                return BinaryPrimitives.ReadUInt16BigEndian(options.Slice(i + 2, 2));

            // Unknown options are stepped over by their declared length, for example kind 8 with
            // length 10 moves i from 0 to 10.
            i += length;
        }

        return fallback;
    }

    /// <summary>
    /// Writes an MSS option TLV (4 bytes: kind, length, 2-byte value) into
    /// <paramref name="destination"/> and returns the number of bytes written.
    /// </summary>
    public static int WriteMss(Span<byte> destination, ushort mss)
    {
        // Checked up front so nothing is written when the space is short.
        if (destination.Length < 4)
            throw new ArgumentException("Need 4 bytes for the MSS option.", nameof(destination));

        destination[0] = KindMaxSegmentSize;
        destination[1] = 4;
        BinaryPrimitives.WriteUInt16BigEndian(destination.Slice(2, 2), mss);
        return 4;
    }
}
