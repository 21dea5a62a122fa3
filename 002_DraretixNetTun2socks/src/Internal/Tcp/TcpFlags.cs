/*
 * TCP flag bits, each at its position in the header's flags byte, so they combine with bitwise OR.
 */
using System.Buffers.Binary;

namespace Draretix.Net.Tun2socks.Internal.Tcp;

[Flags]
internal enum TcpFlags : byte
{
    None = 0,
    Fin = 1 << 0,
    Syn = 1 << 1,
    Rst = 1 << 2,
    Psh = 1 << 3,
    Ack = 1 << 4,
    Urg = 1 << 5,
    Ece = 1 << 6,
    Cwr = 1 << 7
}
