using Draretix.Net.Tun2socks.Internal.Ip;

namespace Draretix.Net.Tun2socks.Internal.Tcp;

/// <summary>
/// Builds one whole outgoing IP packet carrying a TCP segment, addressed from the flow's remote
/// endpoint (the destination the app dialled) back to its local endpoint (the app).
/// </summary>
internal static class TcpEgressBuilder
{
    /// <summary>Bytes needed in front of the payload: IP header plus a TCP header with these options.</summary>
    public static int Overhead(in TcpFlowKey key, int optionsLength)
        => (key.Version == IpVersion.V4 ? Ipv4.MinHeaderLength : Ipv6.HeaderLength)
           + TcpHeader.MinHeaderLength + ((optionsLength + 3) & ~3);

    /// <summary>
    /// Writes the packet into <paramref name="dst"/> and returns its length, or 0 when <paramref name="dst"/>
    /// is too small. Options are padded with zero bytes (end of list) to a multiple of 4.
    /// </summary>
    public static int Build(Span<byte> dst, in TcpFlowKey key, uint seq, uint ack, TcpFlags flags,
        ushort window = 0, ReadOnlySpan<byte> options = default, ReadOnlySpan<byte> payload = default)
    {
        var dataOffset = TcpHeader.MinHeaderLength + ((options.Length + 3) & ~3);
        if (dataOffset > TcpHeader.MaxHeaderLength)
            return 0;

        var ipHeaderLength = key.Version == IpVersion.V4 ? Ipv4.MinHeaderLength : Ipv6.HeaderLength;
        var segmentLength = dataOffset + payload.Length;
        var total = ipHeaderLength + segmentLength;
        if (dst.Length < total || (key.Version == IpVersion.V4 ? total : segmentLength) > ushort.MaxValue)
            return 0;

        var segment = dst.Slice(ipHeaderLength, segmentLength);
        TcpHeader.WriteHeader(segment, key.RemotePort, key.LocalPort, seq, ack, flags, window, dataOffset);
        options.CopyTo(segment[TcpHeader.MinHeaderLength..]);
        segment[(TcpHeader.MinHeaderLength + options.Length)..dataOffset].Clear();
        payload.CopyTo(segment[dataOffset..]);

        if (key.Version == IpVersion.V4)
        {
            Ipv4.WriteHeader(dst, key.RemoteAddressV4, key.LocalAddressV4, IpProtocol.Tcp, (ushort)total);
            Span<byte> pseudo = stackalloc byte[12];
            Ipv4.WritePseudoHeader(pseudo, key.RemoteAddressV4, key.LocalAddressV4, IpProtocol.Tcp, (ushort)segmentLength);
            TcpHeader.WriteChecksum(segment, pseudo);
        }
        else
        {
            Ipv6.WriteHeader(dst, key.RemoteAddress, key.LocalAddress, IpProtocol.Tcp, (ushort)segmentLength);
            Span<byte> pseudo = stackalloc byte[Ipv6.HeaderLength];
            Ipv6.WritePseudoHeader(pseudo, key.RemoteAddress, key.LocalAddress, (uint)segmentLength, IpProtocol.Tcp);
            TcpHeader.WriteChecksum(segment, pseudo);
        }

        return total;
    }
}
