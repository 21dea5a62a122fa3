/*
 * ICMP echo type codes, kept separately for IPv4 and ICMPv6 because their numbers differ.
 */
using System.Buffers.Binary;
using System.Net.Sockets;
using Draretix.Net.Tun2socks.Internal.Ip;

namespace Draretix.Net.Tun2socks.Internal.Icmp;

internal enum IcmpV4Type : byte
{
    EchoReply = 0,
    EchoRequest = 8
}

internal enum IcmpV6Type : byte
{
    EchoRequest = 128,
    EchoReply = 129
}
