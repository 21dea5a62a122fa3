using Draretix.Net.Tun2socks.Internal.Ip;

namespace Draretix.Net.Tun2socks.Internal.Tcp;

internal sealed partial class TcpEndpoint
{
    /// <summary>
    /// IPv4 path: validates the IP header, drops non-TCP packets and fragments, checks the TCP
    /// checksum, and dispatches the segment keyed by the app's (source) and the dialled (destination) tuple.
    /// </summary>
    private void ProcessV4(ReadOnlySpan<byte> ip, long nowMs)
    {
        if (!Ipv4.TryParse(ip, out var headerLength, out var totalLength)
            || Ipv4.Protocol(ip) != IpProtocol.Tcp
            || Ipv4.IsFragment(ip))
        {
            return;
        }

        var segment = ip[headerLength..totalLength];
        if (!TcpHeader.TryParse(segment, out _))
        {
            return;
        }

        var source = Ipv4.Source(ip);
        var destination = Ipv4.Destination(ip);
        Span<byte> pseudo = stackalloc byte[12];
        Ipv4.WritePseudoHeader(pseudo, source, destination, IpProtocol.Tcp, (ushort)segment.Length);
        if (!TcpHeader.VerifyChecksum(segment, pseudo))
        {
            return;
        }

        var key = TcpFlowKey.FromV4(source, TcpHeader.SourcePort(segment), destination, TcpHeader.DestinationPort(segment));
        Dispatch(key, segment, nowMs);
    }

    /// <summary>
    /// IPv6 path: only a TCP header right after the fixed header is taken (no extension headers).
    /// </summary>
    private void ProcessV6(ReadOnlySpan<byte> ip, long nowMs)
    {
        if (!Ipv6.TryParse(ip, out var payloadLength) || Ipv6.NextHeader(ip) != IpProtocol.Tcp)
        {
            return;
        }

        var segment = ip.Slice(Ipv6.HeaderLength, payloadLength);
        if (!TcpHeader.TryParse(segment, out _))
        {
            return;
        }

        var source = Ipv6.Source(ip);
        var destination = Ipv6.Destination(ip);
        Span<byte> pseudo = stackalloc byte[Ipv6.HeaderLength];
        Ipv6.WritePseudoHeader(pseudo, source, destination, (uint)segment.Length, IpProtocol.Tcp);
        if (!TcpHeader.VerifyChecksum(segment, pseudo))
        {
            return;
        }

        var key = TcpFlowKey.FromV6(source, TcpHeader.SourcePort(segment), destination, TcpHeader.DestinationPort(segment));
        Dispatch(key, segment, nowMs);
    }
}
