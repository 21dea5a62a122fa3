namespace Draretix.Net.Tun2socks.Internal.Ip;

internal static class IpPacketParser
{
    /// <summary>
    /// Inspects the first byte's version nibble and reports whether the packet's IP family is IPv4,
    /// IPv6 or unknown.
    /// </summary>
    public static IpVersion GetVersion(ReadOnlySpan<byte> packet)
    {
        // Guards the packet[0] read below; an empty span is Unknown, not an exception.
        if (packet.IsEmpty) return IpVersion.Unknown;

        // The high nibble of the first byte is the version in both IPv4 and IPv6 headers.
        return (packet[0] >> 4) switch
        {
            4 => IpVersion.V4,
            6 => IpVersion.V6,
            _ => IpVersion.Unknown,
        };
    }
}
