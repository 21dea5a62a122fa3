using System.Buffers.Binary;

namespace Draretix.Net.Tun2socks.Internal.Ip;

/// <summary>
/// IPv6 header codec — fixed 40-byte header (RFC 8200).
///
/// Unlike Ipv4 there is no header checksum; L4 checksums still use the pseudo-header defined in
/// RFC 8200 §8.1 (source + destination + upper-layer length + next-header).
/// </summary>
internal static class Ipv6
{
    public const int HeaderLength = 40;

    public static byte Version(ReadOnlySpan<byte> header) => (byte)(header[0] >> 4);

    /// <summary>Length of the IPv6 payload, excluding the 40-byte fixed header.</summary>
    public static ushort PayloadLength(ReadOnlySpan<byte> header) => BinaryPrimitives.ReadUInt16BigEndian(header.Slice(4, 2));

    /// <summary>
    /// Only the first next-header is read; if extension headers are present this is not the L4
    /// protocol.
    /// </summary>
    public static IpProtocol NextHeader(ReadOnlySpan<byte> header) => (IpProtocol)header[6];

    public static byte HopLimit(ReadOnlySpan<byte> header) => header[7];

    public static Ipv6Address Source(ReadOnlySpan<byte> header) => Ipv6Address.From(header.Slice(8, 16));

    public static Ipv6Address Destination(ReadOnlySpan<byte> header) => Ipv6Address.From(header.Slice(24, 16));

    public static bool TryParse(ReadOnlySpan<byte> packet, out int payloadLength)
    {
        payloadLength = 0;

        if (packet.Length < HeaderLength)
            return false;

        if (Version(packet) != 6)
            return false;

        payloadLength = PayloadLength(packet);

        // Uses int arithmetic, so 40 + 65535 cannot overflow; trailing bytes beyond the payload
        // are allowed.
        return packet.Length >= HeaderLength + payloadLength;
    }

    public static void WriteHeader(
        Span<byte> header,
        Ipv6Address source,
        Ipv6Address destination,
        IpProtocol nextHeader,
        ushort payloadLength,
        byte hopLimit = 64)
    {
        if (header.Length < HeaderLength)
            throw new ArgumentException("Header buffer too small.", nameof(header));

        // 0x60 puts version 6 in the high nibble; traffic class and flow label are all zero.
        header[0] = 0x60; // Version 6, TC 0, Flow 0
        header[1] = 0;
        header[2] = 0;
        header[3] = 0;

        BinaryPrimitives.WriteUInt16BigEndian(header.Slice(4, 2), payloadLength);

        header[6] = (byte)nextHeader;
        header[7] = hopLimit;

        source.WriteTo(header.Slice(8, 16));
        destination.WriteTo(header.Slice(24, 16));
    }

    /// <summary>
    /// Writes the 40-byte IPv6 pseudo-header used for L4 checksum computation (RFC 8200 §8.1).
    ///
    /// Streams into the caller's scratch buffer just like the Ipv4 variant so no allocation happens per packet.
    /// </summary>
    public static void WritePseudoHeader(
        Span<byte> buffer,
        Ipv6Address source,
        Ipv6Address destination,
        uint upperLayerLength,
        IpProtocol nextHeader)
    {
        if (buffer.Length < HeaderLength)
            throw new ArgumentException("Pseudo-header buffer must be at least 40 bytes.", nameof(buffer));

        source.WriteTo(buffer.Slice(0, 16));
        destination.WriteTo(buffer.Slice(16, 16));
        // The length is 32 bits here, unlike the 16-bit IPv4 field, and fills bytes 32..35.
        BinaryPrimitives.WriteUInt32BigEndian(buffer.Slice(32, 4), upperLayerLength);
        // Three zero bytes come before next-header so it lands in the last byte of the 40.
        buffer[36] = 0;
        buffer[37] = 0;
        buffer[38] = 0;
        buffer[39] = (byte)nextHeader;
    }
}
