using System.Buffers.Binary;

namespace Draretix.Interop.Tun2socks.Cli;

/// <summary>
/// Reads the TCP connect payloads of the kernel network ETW provider: PID (u32), size (u32),
/// destination and source address (4 bytes each for event 12, 16 bytes each for event 28), then
/// destination and source port (u16, network byte order).
/// </summary>
internal static class KernelNetworkConnectEvent
{
    private const ushort TcpIpv4Connect = 12;
    private const ushort TcpIpv6Connect = 28;

    public static bool TryParse(ushort eventId, ReadOnlySpan<byte> userData, out int processId, out int sourcePort)
    {
        processId = 0;
        sourcePort = 0;

        var addressLength = eventId switch
        {
            TcpIpv4Connect => 4,
            TcpIpv6Connect => 16,
            _ => 0
        };

        if (addressLength == 0)
            return false;

        // PID, size, daddr, saddr, dport, then sport.
        var sourcePortOffset = 4 + 4 + addressLength * 2 + 2;

        if (userData.Length < sourcePortOffset + 2)
            return false;

        processId = (int)BinaryPrimitives.ReadUInt32LittleEndian(userData);
        sourcePort = BinaryPrimitives.ReadUInt16BigEndian(userData[sourcePortOffset..]);

        return true;
    }
}
