/*
 * IP version numbers as written in the header's version field; zero marks Unknown.
 */
namespace Draretix.Net.Tun2socks.Internal.Ip;

internal enum IpVersion : byte
{
    Unknown = 0,
    V4 = 4,
    V6 = 6
}
