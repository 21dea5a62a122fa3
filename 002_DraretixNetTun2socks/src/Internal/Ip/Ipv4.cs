using System.Buffers.Binary;

namespace Draretix.Net.Tun2socks.Internal.Ip;

/// <summary>
/// IPv4 header codec: parse + write + header checksum (RFC 791).
///
/// The on-wire checksum uses the Internet Checksum (RFC 1071, see <see cref="InternetChecksum"/>).
/// Headers written here never carry IP options (IHL == 5).
/// </summary>
internal static class Ipv4
{
    public const int MinHeaderLength = 20;
    public const int MaxHeaderLength = 60;

    /// <summary>
    /// These values are the 3 flag bits after shifting byte 6 right by 5, not masks for the raw
    /// byte.
    /// </summary>
    public const byte FlagDontFragment = 0b010;
    public const byte FlagMoreFragments = 0b001;

    public static byte Version(ReadOnlySpan<byte> header) => (byte)(header[0] >> 4);

    /// <summary>Header length in bytes (4 * IHL).</summary>
    public static int HeaderLength(ReadOnlySpan<byte> header) => (header[0] & 0x0F) * 4;

    /// <summary>Total datagram length (header + payload) as the sender computed it.</summary>
    public static ushort TotalLength(ReadOnlySpan<byte> header) => BinaryPrimitives.ReadUInt16BigEndian(header.Slice(2, 2));

    /// <summary>16-bit identification used for fragment reassembly.</summary>
    public static ushort Identification(ReadOnlySpan<byte> header) => BinaryPrimitives.ReadUInt16BigEndian(header.Slice(4, 2));

    /// <summary>Flags = bits 0..2 of the 16-bit flags+fragment-offset field.</summary>
    public static byte Flags(ReadOnlySpan<byte> header) => (byte)(header[6] >> 5);

    /// <summary>Fragment offset in 8-byte units (0..8191).</summary>
    public static int FragmentOffset(ReadOnlySpan<byte> header)
    {
        ushort word = BinaryPrimitives.ReadUInt16BigEndian(header.Slice(6, 2));
        // The low 13 bits are the offset; the top 3 bits are the flags read by Flags.
        return word & 0x1FFF;
    }

    public static byte Ttl(ReadOnlySpan<byte> header) => header[8];

    public static IpProtocol Protocol(ReadOnlySpan<byte> header) => (IpProtocol)header[9];

    public static ushort HeaderChecksum(ReadOnlySpan<byte> header) => BinaryPrimitives.ReadUInt16BigEndian(header.Slice(10, 2));

    public static Ipv4Address Source(ReadOnlySpan<byte> header) => Ipv4Address.From(header.Slice(12, 4));

    public static Ipv4Address Destination(ReadOnlySpan<byte> header) => Ipv4Address.From(header.Slice(16, 4));

    public static bool MoreFragments(ReadOnlySpan<byte> header) => (Flags(header) & FlagMoreFragments) != 0;

    /// <summary>
    /// A datagram is a fragment if more follow or it is not the first piece, so the last fragment
    /// (MF clear, offset &gt; 0) also counts.
    /// </summary>
    public static bool IsFragment(ReadOnlySpan<byte> header) => MoreFragments(header) || FragmentOffset(header) > 0;

    public static bool TryParse(ReadOnlySpan<byte> packet, out int headerLength, out int totalLength)
    {
        headerLength = 0;
        totalLength = 0;

        // Checked before reading byte 0 and the total length at bytes 2..3, so a short span
        // returns false instead of throwing.
        if (packet.Length < MinHeaderLength)
            return false;

        if (Version(packet) != 4)
            return false;

        headerLength = HeaderLength(packet);

        // IHL below 5 is malformed; the span must also hold the whole header, including options,
        // e.g. IHL 15 needs 60 bytes.
        if (headerLength < MinHeaderLength || headerLength > MaxHeaderLength || headerLength > packet.Length)
            return false;

        totalLength = TotalLength(packet);

        // Bytes past totalLength are allowed, e.g. padding, and callers should slice to
        // totalLength rather than packet.Length.
        return totalLength >= headerLength && totalLength <= packet.Length;
    }

    /// <summary>
    /// Verify the IPv4 header checksum sums to zero (RFC 1071 form) — all header bytes up to <c>HL</c>.
    /// </summary>
    public static bool VerifyChecksum(ReadOnlySpan<byte> header)
    {
        // Uses IHL, not 20, so options are covered; the caller must ensure the span is at least hl
        // bytes.
        int hl = HeaderLength(header);
        return InternetChecksum.Verify(header[..hl]);
    }

    /// <summary>
    /// Writes a 20-byte IPv4 header with no options and computes its checksum.
    ///
    /// The TCP/UDP pseudo-header is written separately by <see cref="WritePseudoHeader"/>.
    /// </summary>
    public static void WriteHeader(
        Span<byte> header,
        Ipv4Address source,
        Ipv4Address destination,
        IpProtocol protocol,
        ushort totalLength,
        byte ttl = 64,
        ushort identification = 0,
        bool dontFragment = true)
    {
        if (header.Length < MinHeaderLength)
            throw new ArgumentException("Header buffer too small.", nameof(header));

        // 0x45 is version 4 in the high nibble and IHL 5 (20 bytes) in the low nibble.
        header[0] = 0x45; // Version 4, IHL 5
        header[1] = 0;    // TOS / DiffServ

        BinaryPrimitives.WriteUInt16BigEndian(header.Slice(2, 2), totalLength);
        BinaryPrimitives.WriteUInt16BigEndian(header.Slice(4, 2), identification);

        // 0x40 sets bit 1 of the flags (DF) in the top bits of byte 6; the fragment offset high
        // bits stay zero.
        header[6] = dontFragment ? (byte)0x40 : (byte)0x00; // DF only
        header[7] = 0x00;                                    // Fragment offset = 0

        header[8] = ttl;
        header[9] = (byte)protocol;

        // The checksum field must be zero while summing; the computed value is stored afterwards.
        header[10] = 0;
        header[11] = 0;

        source.WriteTo(header.Slice(12, 4));
        destination.WriteTo(header.Slice(16, 4));

        // Only the first 20 bytes are summed, since this method never writes options.
        ushort checksum = InternetChecksum.Compute(header.Slice(0, MinHeaderLength));
        BinaryPrimitives.WriteUInt16BigEndian(header.Slice(10, 2), checksum);
    }

    /// <summary>
    /// Writes the 12-byte Ipv4 pseudo-header used in TCP/UDP checksum computation.
    ///
    /// No memory allocation: caller streams it into its own scratch buffer first, then the L4 header,
    /// then the L4 payload — that's how we avoid a per-packet alloc.
    /// </summary>
    public static void WritePseudoHeader(
        Span<byte> buffer,
        Ipv4Address source,
        Ipv4Address destination,
        IpProtocol protocol,
        ushort upperLayerLength)
    {
        if (buffer.Length < 12)
            throw new ArgumentException("Pseudo-header buffer must be at least 12 bytes.", nameof(buffer));

        source.WriteTo(buffer.Slice(0, 4));
        destination.WriteTo(buffer.Slice(4, 4));
        buffer[8] = 0;                   // Zero pad
        // The pseudo-header protocol must match the IP header's protocol, or the L4 checksum will
        // not verify.
        buffer[9] = (byte)protocol;      // 6 = TCP, 17 = UDP
        BinaryPrimitives.WriteUInt16BigEndian(buffer.Slice(10, 2), upperLayerLength);
    }
}
