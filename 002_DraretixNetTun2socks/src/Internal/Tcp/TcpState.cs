/*
 * TCP connection states, plus a callback that receives each outgoing IP packet as a span.
 */
namespace Draretix.Net.Tun2socks.Internal.Tcp;

internal enum TcpFlowState : byte
{
    Closed,
    Listen,
    SynReceived,
    Established,
    FinWait1,
    FinWait2,
    CloseWait,
    Closing,
    LastAck,
    TimeWait
}

internal delegate void TcpEgressCallback(ReadOnlySpan<byte> ipPacket);
