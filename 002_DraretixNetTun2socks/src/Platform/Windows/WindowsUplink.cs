using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Versioning;

namespace Draretix.Net.Tun2socks.Platform.Windows;

/// <summary>
/// The physical uplink on Windows (an interface with a default gateway other than the tunnel adapter)
/// and the <c>IP_UNICAST_IF</c> / <c>IPV6_UNICAST_IF</c> pin.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class WindowsUplink
{
    private const int IP_UNICAST_IF = 31;
    private const int IPV6_UNICAST_IF = 31;

    /// <summary>
    /// Pins the socket's egress to the uplink interface of its family; an index of -1 leaves it as is.
    /// IP_UNICAST_IF takes the index in network byte order, IPV6_UNICAST_IF in host order.
    /// </summary>
    public static void Protect(Socket socket, int indexV4, int indexV6)
    {
        if (socket.AddressFamily == AddressFamily.InterNetworkV6)
        {
            if (indexV6 >= 0)
                socket.SetSocketOption(SocketOptionLevel.IPv6, (SocketOptionName)IPV6_UNICAST_IF, indexV6);
            return;
        }

        if (indexV4 >= 0)
            socket.SetSocketOption(SocketOptionLevel.IP, (SocketOptionName)IP_UNICAST_IF, IPAddress.HostToNetworkOrder(indexV4));
    }

    /// <summary>Throws when no interface other than <paramref name="excludeAdapter"/> has a default gateway.</summary>
    public static PhysicalUplink Discover(Guid excludeAdapter)
    {
        var excluded = excludeAdapter.ToString("B");
        var candidates = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up
                        && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                        && !string.Equals(n.Id, excluded, StringComparison.OrdinalIgnoreCase))
            .ToArray();

        var nic4 = candidates.FirstOrDefault(n => Gateway(n, AddressFamily.InterNetwork) is not null);
        var nic6 = candidates.FirstOrDefault(n => Gateway(n, AddressFamily.InterNetworkV6) is not null);
        var nic = nic4 ?? nic6 ?? throw new InvalidOperationException("No default gateway: the host has no physical uplink.");

        return new PhysicalUplink
        {
            Name = nic.Name,
            IndexV4 = nic4?.GetIPProperties().GetIPv4Properties()?.Index ?? -1,
            IndexV6 = nic6?.GetIPProperties().GetIPv6Properties()?.Index ?? -1,
            GatewayV4 = nic4 is null ? null : Gateway(nic4, AddressFamily.InterNetwork),
            GatewayV6 = nic6 is null ? null : Gateway(nic6, AddressFamily.InterNetworkV6),
            SourceV4 = Source(nic4, AddressFamily.InterNetwork),
            SourceV6 = Source(nic6, AddressFamily.InterNetworkV6),
            DnsServers = nic.GetIPProperties().DnsAddresses.ToArray(),
        };
    }

    private static IPAddress? Gateway(NetworkInterface nic, AddressFamily family)
        => nic.GetIPProperties().GatewayAddresses
            .Select(g => g.Address)
            .FirstOrDefault(a => a.AddressFamily == family && !a.Equals(IPAddress.Any) && !a.Equals(IPAddress.IPv6Any));

    private static IPAddress? Source(NetworkInterface? nic, AddressFamily family)
        => nic?.GetIPProperties().UnicastAddresses
            .Select(u => u.Address)
            .Where(a => a.AddressFamily == family && !a.IsIPv6LinkLocal)
            .FirstOrDefault();
}
