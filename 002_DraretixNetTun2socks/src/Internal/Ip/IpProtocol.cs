/*
 * IP protocol numbers, including the IPv6 extension header values that can come before a transport
 * header.
 */
using System.Buffers.Binary;
using System.Net.Sockets;

namespace Draretix.Net.Tun2socks.Internal.Ip;

internal enum IpProtocol : byte
{
    HopByHopV6 = 0,
    Icmp = 1,
    Tcp = 6,
    Udp = 17,
    Ipv6Route = 43,
    Ipv6Fragment = 44,
    IcmpV6 = 58,
    Ipv6NoNext = 59,
    Ipv6Destination = 60
}
