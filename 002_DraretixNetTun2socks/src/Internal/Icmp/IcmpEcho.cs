using System.Buffers.Binary;
using Draretix.Net.Tun2socks.Internal.Ip;

namespace Draretix.Net.Tun2socks.Internal.Icmp;

/// <summary>
/// ICMP echo (ping) reply builder: answers echo-requests with echo-replies without leaving the stack.
///
/// Only echo-request (v4: type 8, v6: type 128) are acknowledged; any other ICMP type is dropped.
/// IPv4/IPv6 helpers swap source/destination addresses and the checksum is recomputed where required
/// (ICMPv6 uses the IPv6 pseudo-header sum; ICMPv4 has no pseudo-header).
/// </summary>
internal static class IcmpEcho
{
    private const int IcmpHeaderLength = 8;

    public static bool TryBuildV4Reply(ReadOnlySpan<byte> ipv4Packet, Span<byte> destination, out int written)
    {
        written = 0;

        // TryParse ensures hl <= tl <= packet length, so the slice below cannot go out of range.
        if (!Ipv4.TryParse(ipv4Packet, out int hl, out int tl))
            return false;

        if (Ipv4.Protocol(ipv4Packet) != IpProtocol.Icmp)
            return false;

        // The slice ends at tl, so link-layer padding after the datagram is not echoed back.
        ReadOnlySpan<byte> icmp = ipv4Packet.Slice(hl, tl - hl);

        if (icmp.Length < IcmpHeaderLength)
            return false;

        if (icmp[0] != (byte)IcmpV4Type.EchoRequest)
            return false;
        if (icmp[1] != 0) // code must be zero for echo
            return false;

        // The reply is 20 + ICMP length, which is at most tl because hl >= 20, so this check is
        // enough.
        if (destination.Length < tl)
            return false;

        // Build reply: swap addresses, same payload/ident/seq.
        Ipv4.WriteHeader(destination[..Ipv4.MinHeaderLength], Ipv4.Destination(ipv4Packet), Ipv4.Source(ipv4Packet),
            IpProtocol.Icmp, totalLength: (ushort)(Ipv4.MinHeaderLength + icmp.Length));

        Span<byte> body = destination.Slice(Ipv4.MinHeaderLength, icmp.Length);
        icmp.CopyTo(body);

        // Set reply type=0, code=0, zero checksum, recompute over updated ICMP bytes.
        body[0] = (byte)IcmpV4Type.EchoReply;
        // The old checksum must be zeroed before summing the reply body.
        body[2] = 0;
        body[3] = 0;
        // ICMPv4 sums only the ICMP message, with no pseudo-header.
        ushort c = InternetChecksum.Compute(body);
        BinaryPrimitives.WriteUInt16BigEndian(body.Slice(2, 2), c);

        written = Ipv4.MinHeaderLength + icmp.Length;
        return true;
    }

    public static bool TryBuildV6Reply(ReadOnlySpan<byte> ipv6Packet, Span<byte> destination, out int written)
    {
        written = 0;

        if (!Ipv6.TryParse(ipv6Packet, out int payloadLen))
            return false;

        if (Ipv6.NextHeader(ipv6Packet) != IpProtocol.IcmpV6)
            return false;

        // Assumes ICMPv6 follows the fixed header directly; TryParse ensures 40 + payloadLen bytes
        // exist.
        ReadOnlySpan<byte> icmp = ipv6Packet.Slice(Ipv6.HeaderLength, payloadLen);

        if (icmp.Length < IcmpHeaderLength)
            return false;

        if (icmp[0] != (byte)IcmpV6Type.EchoRequest)
            return false;
        if (icmp[1] != 0)   // code
            return false;

        int total = Ipv6.HeaderLength + icmp.Length;

        if (destination.Length < total)
            return false;

        // Read before writing, since destination may share memory with the request.
        Ipv6Address src = Ipv6.Source(ipv6Packet);
        Ipv6Address dst = Ipv6.Destination(ipv6Packet);

        Ipv6.WriteHeader(destination[..Ipv6.HeaderLength], dst, src, IpProtocol.IcmpV6,
            payloadLength: (ushort)icmp.Length, hopLimit: 64);

        Span<byte> body = destination.Slice(Ipv6.HeaderLength, icmp.Length);
        icmp.CopyTo(body);

        body[0] = (byte)IcmpV6Type.EchoReply;
        body[2] = 0;
        body[3] = 0;

        Span<byte> pseudo = stackalloc byte[Ipv6.HeaderLength];
        // Uses the reply's addresses (swapped), since the checksum must verify at the receiver.
        Ipv6.WritePseudoHeader(pseudo, dst, src, (uint)icmp.Length, IpProtocol.IcmpV6);

        // The pseudo-header and body are summed without folding in between; the uint cannot
        // overflow for payloads up to 65535 bytes.
        uint acc = InternetChecksum.Accumulate(0, pseudo);
        acc = InternetChecksum.Accumulate(acc, body);
        ushort cs = InternetChecksum.Finalize(acc);
        BinaryPrimitives.WriteUInt16BigEndian(body.Slice(2, 2), cs);

        written = total;
        return true;
    }
}
