using System.Buffers.Binary;
using Draretix.Net.Tun2socks.Internal.Ip;

namespace Draretix.Net.Tun2socks.Internal.Udp;

/// <summary>
/// Builds whole IP + UDP datagrams (header, payload and UDP checksum) into a caller buffer.
/// Each writer returns the packet length, or 0 when the buffer or the length fields cannot hold it.
/// </summary>
internal static class UdpDatagram
{
    public static int WriteV4(Span<byte> buffer, Ipv4Address source, ushort sourcePort,
        Ipv4Address destination, ushort destinationPort, ReadOnlySpan<byte> payload)
    {
        var udpLength = UdpHeader.HeaderLength + payload.Length;
        var total = Ipv4.MinHeaderLength + udpLength;
        if (total > ushort.MaxValue || buffer.Length < total)
            return 0;

        Ipv4.WriteHeader(buffer, source, destination, IpProtocol.Udp, (ushort)total);
        var udp = buffer.Slice(Ipv4.MinHeaderLength, udpLength);
        WriteUdp(udp, sourcePort, destinationPort, payload);

        Span<byte> pseudo = stackalloc byte[12];
        Ipv4.WritePseudoHeader(pseudo, source, destination, IpProtocol.Udp, (ushort)udpLength);
        var checksum = InternetChecksum.Finalize(InternetChecksum.Accumulate(InternetChecksum.Accumulate(0, pseudo), udp));
        // A computed 0 is sent as all ones: 0 on the wire means "no checksum" (RFC 768).
        BinaryPrimitives.WriteUInt16BigEndian(udp[6..8], checksum == 0 ? (ushort)0xFFFF : checksum);
        return total;
    }

    public static int WriteV6(Span<byte> buffer, Ipv6Address source, ushort sourcePort,
        Ipv6Address destination, ushort destinationPort, ReadOnlySpan<byte> payload)
    {
        var udpLength = UdpHeader.HeaderLength + payload.Length;
        var total = Ipv6.HeaderLength + udpLength;
        if (udpLength > ushort.MaxValue || buffer.Length < total)
            return 0;

        Ipv6.WriteHeader(buffer, source, destination, IpProtocol.Udp, (ushort)udpLength);
        var udp = buffer.Slice(Ipv6.HeaderLength, udpLength);
        WriteUdp(udp, sourcePort, destinationPort, payload);

        Span<byte> pseudo = stackalloc byte[Ipv6.HeaderLength];
        Ipv6.WritePseudoHeader(pseudo, source, destination, (uint)udpLength, IpProtocol.Udp);
        var checksum = InternetChecksum.Finalize(InternetChecksum.Accumulate(InternetChecksum.Accumulate(0, pseudo), udp));
        // The checksum is mandatory over IPv6 (RFC 8200 section 8.1); a computed 0 goes out as all ones.
        BinaryPrimitives.WriteUInt16BigEndian(udp[6..8], checksum == 0 ? (ushort)0xFFFF : checksum);
        return total;
    }

    private static void WriteUdp(Span<byte> udp, ushort sourcePort, ushort destinationPort, ReadOnlySpan<byte> payload)
    {
        BinaryPrimitives.WriteUInt16BigEndian(udp[0..2], sourcePort);
        BinaryPrimitives.WriteUInt16BigEndian(udp[2..4], destinationPort);
        BinaryPrimitives.WriteUInt16BigEndian(udp[4..6], (ushort)udp.Length);
        udp[6] = 0;
        udp[7] = 0;
        payload.CopyTo(udp[UdpHeader.HeaderLength..]);
    }
}
