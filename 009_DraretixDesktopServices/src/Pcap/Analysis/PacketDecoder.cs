/*
 * Turns a RawFrame into a TcpPacket in three stages. Decode picks the IP header's offset from the
 * frame's link type, DecodeIp checks IPv4 or IPv6 and finds the TCP header, and then the TCP
 * options are read into nullable fields. Each header length is checked against the captured bytes
 * before it is read. The payload is a slice of the frame's memory, not a copy.
 */
using System.Buffers.Binary;
using System.Net;

namespace Draretix.Desktop.Services.Pcap.Analysis;

/// <summary>
/// Decodes one captured frame down to its TCP segment: link layer (Ethernet with VLAN tags,
/// BSD/OpenBSD loopback, Linux cooked SLL/SLL2, raw IP), then IPv4 or IPv6, then TCP with its
/// options. Anything else yields null.
/// </summary>
public static class PacketDecoder
{
    /// <summary>
    /// EtherType values are read big-endian from the link header; a VLAN tag and a QinQ tag each
    /// add four bytes before the next EtherType.
    /// </summary>
    private const ushort EtherTypeIpv4 = 0x0800;
    private const ushort EtherTypeIpv6 = 0x86DD;
    private const ushort EtherTypeVlan = 0x8100;
    private const ushort EtherTypeQinQ = 0x88A8;
    /// <summary>
    /// The IP protocol number of TCP, matched against the IPv4 protocol field and the final IPv6
    /// next header.
    /// </summary>
    private const byte ProtocolTcp = 6;

    public static TcpPacket? Decode(RawFrame frame)
    {
        var data = frame.Data;
        var span = data.Span;
        int ipOffset;

        // Link types are pcap LINKTYPE numbers; each case sets ipOffset to the length of its link
        // header, and any type not listed yields null.
        switch (frame.LinkType)
        {
            case 1: // Ethernet
            {
                if (span.Length < 14)
                    return null;

                // The EtherType follows the two 6-byte MAC addresses.
                var etherType = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(12));
                ipOffset = 14;

                // Each tag is 4 bytes whose last two hold the next EtherType; for example, one
                // 802.1Q tag moves the IP header from offset 14 to 18, and two stacked tags move
                // it to 22.
                while (etherType is EtherTypeVlan or EtherTypeQinQ)
                {
                    if (span.Length < ipOffset + 4)
                        return null;

                    etherType = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(ipOffset + 2));
                    ipOffset += 4;
                }

                if (etherType is not (EtherTypeIpv4 or EtherTypeIpv6))
                    return null;

                break;
            }
            case 0: // BSD loopback: address family in host byte order
            case 108: // OpenBSD loopback: address family in network byte order
                if (span.Length < 4)
                    return null;

                // The address family field isn't checked here; the IP version nibble decides the
                // protocol in DecodeIp.
                ipOffset = 4;
                break;
            case 113: // Linux cooked capture v1: 16-byte header, protocol last
                if (span.Length < 16)
                    return null;

                if (BinaryPrimitives.ReadUInt16BigEndian(span.Slice(14)) is not (EtherTypeIpv4 or EtherTypeIpv6))
                    return null;

                ipOffset = 16;
                break;
            case 276: // Linux cooked capture v2: 20-byte header, protocol first
                if (span.Length < 20)
                    return null;

                if (BinaryPrimitives.ReadUInt16BigEndian(span) is not (EtherTypeIpv4 or EtherTypeIpv6))
                    return null;

                ipOffset = 20;
                break;
            case 101: // raw IP
            case 228: // raw IPv4
            case 229: // raw IPv6
                // With no link header, the IP version nibble alone tells IPv4 from IPv6.
                ipOffset = 0;
                break;
            default:
                return null;
        }

        // Slicing the memory rather than the span lets the payload later refer back to the frame's
        // buffer.
        return DecodeIp(frame, data.Slice(ipOffset));
    }

    private static TcpPacket? DecodeIp(RawFrame frame, ReadOnlyMemory<byte> ip)
    {
        var span = ip.Span;

        if (span.Length < 1)
            return null;

        IPAddress source, destination;
        byte ttl;
        int tcpOffset;
        int ipEnd;

        // The high nibble of the first byte is the IP version.
        switch (span[0] >> 4)
        {
            case 4:
            {
                if (span.Length < 20)
                    return null;

                // The header length counts 32-bit words, so a value of 5 gives the minimum 20
                // bytes and 15 gives the maximum 60.
                var headerLength = (span[0] & 0x0F) * 4;
                var totalLength = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(2));
                // Bytes 6-7 hold the flags and the 13-bit fragment offset; the 0x1FFF mask keeps
                // only the offset.
                var fragment = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(6));

                // Only the first fragment carries the TCP header.
                if (headerLength < 20 || span.Length < headerLength || span[9] != ProtocolTcp || (fragment & 0x1FFF) != 0)
                    return null;

                ttl = span[8];
                source = new IPAddress(span.Slice(12, 4));
                destination = new IPAddress(span.Slice(16, 4));
                tcpOffset = headerLength;
                // A total length of 0 (TSO) or beyond the capture means: up to the end of the capture.
                ipEnd = totalLength >= headerLength && totalLength <= span.Length ? totalLength : span.Length;
                break;
            }
            case 6:
            {
                if (span.Length < 40)
                    return null;

                var payloadLength = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(4));
                var nextHeader = span[6];
                ttl = span[7];
                source = new IPAddress(span.Slice(8, 16));
                destination = new IPAddress(span.Slice(24, 16));
                tcpOffset = 40;
                // The payload length excludes the fixed 40-byte header; for example, 1440 gives an
                // ipEnd of 1480 when the capture holds that many bytes.
                ipEnd = payloadLength > 0 && 40 + payloadLength <= span.Length ? 40 + payloadLength : span.Length;

                // Hop-by-hop, routing and destination options headers are skipped.
                while (nextHeader is 0 or 43 or 60)
                {
                    if (span.Length < tcpOffset + 8)
                        return null;

                    nextHeader = span[tcpOffset];
                    // Each extension header gives its length in 8-byte units, not counting the
                    // first 8 bytes, so a length byte of 0 skips 8 bytes and 1 skips 16.
                    tcpOffset += (span[tcpOffset + 1] + 1) * 8;
                }

                if (nextHeader != ProtocolTcp)
                    return null;

                break;
            }
            default:
                return null;
        }

        // Fewer than 20 bytes left cannot hold even a minimal TCP header.
        if (ipEnd < tcpOffset + 20)
            return null;

        var tcp = span.Slice(tcpOffset, ipEnd - tcpOffset);
        // The data offset counts 32-bit words; 5 means no options, and 15 allows 40 bytes of
        // options.
        var dataOffset = (tcp[12] >> 4) * 4;

        if (dataOffset < 20 || dataOffset > tcp.Length)
            return null;

        ushort? mss = null;
        byte? windowScale = null;
        var sackPermitted = false;
        var sackBlockCount = 0;
        uint? tsValue = null;
        uint? tsEcho = null;

        var options = tcp.Slice(20, dataOffset - 20);

        for (var i = 0; i < options.Length;)
        {
            var kind = options[i];

            if (kind == 0) // end of option list
                break;

            if (kind == 1) // no-operation
            {
                i++;
                continue;
            }

            // Every other option kind has a length byte that counts the kind and length bytes too;
            // a truncated or malformed option stops parsing, and the fields read so far are kept.
            if (i + 1 >= options.Length)
                break;

            var length = options[i + 1];

            if (length < 2 || i + length > options.Length)
                break;

            var value = options.Slice(i + 2, length - 2);

            switch (kind)
            {
                case 2 when value.Length == 2:
                    mss = BinaryPrimitives.ReadUInt16BigEndian(value);
                    break;
                case 3 when value.Length == 1:
                    windowScale = value[0];
                    break;
                case 4:
                    sackPermitted = true;
                    break;
                case 5:
                    // Each SACK block is a pair of 32-bit edges, 8 bytes in all; for example, a
                    // length of 18 leaves 16 value bytes, which is two blocks.
                    sackBlockCount = value.Length / 8;
                    break;
                case 8 when value.Length == 8:
                    tsValue = BinaryPrimitives.ReadUInt32BigEndian(value);
                    tsEcho = BinaryPrimitives.ReadUInt32BigEndian(value.Slice(4));
                    break;
            }

            i += length;
        }

        // The flags put the NS bit, the low bit of byte 12, at bit 8 above the eight flag bits of
        // byte 13; FrameLength is the whole captured frame, link header included.
        return new TcpPacket
        {
            FrameNumber = frame.Number,
            TimestampUtc = frame.TimestampUtc,
            FrameLength = frame.Data.Length,
            SourceAddress = source,
            DestinationAddress = destination,
            SourcePort = BinaryPrimitives.ReadUInt16BigEndian(tcp),
            DestinationPort = BinaryPrimitives.ReadUInt16BigEndian(tcp.Slice(2)),
            SequenceNumber = BinaryPrimitives.ReadUInt32BigEndian(tcp.Slice(4)),
            AcknowledgmentNumber = BinaryPrimitives.ReadUInt32BigEndian(tcp.Slice(8)),
            Flags = (TcpFlags)(((tcp[12] & 0x01) << 8) | tcp[13]),
            Window = BinaryPrimitives.ReadUInt16BigEndian(tcp.Slice(14)),
            Ttl = ttl,
            Payload = ip.Slice(tcpOffset + dataOffset, ipEnd - tcpOffset - dataOffset),
            MaximumSegmentSize = mss,
            WindowScale = windowScale,
            SackPermitted = sackPermitted,
            SackBlockCount = sackBlockCount,
            TimestampValue = tsValue,
            TimestampEchoReply = tsEcho,
        };
    }
}
