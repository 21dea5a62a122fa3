using System.Net;

namespace Draretix.Net.Tun2socks.Platform.Macos;

/// <summary>
/// Settings for one tunnel session on macOS. The utun is point-to-point: the DNS listener is the peer
/// address, so there is no IPv4 prefix.
/// </summary>
internal sealed record MacosNetworkPlan
{
    public required string InterfaceName { get; init; }

    public required IPAddress TunAddressV4 { get; init; }

    /// <summary>Null when IPv6 is not hijacked.</summary>
    public required IPAddress? TunAddressV6 { get; init; }
    public required byte TunPrefixV6 { get; init; }

    public required IPAddress DnsListenV4 { get; init; }

    public required uint Mtu { get; init; }

    public required bool HijackIpv4 { get; init; }
    public required bool HijackIpv6 { get; init; }

    /// <summary>Destination ranges that are routed around the tunnel instead of through it.</summary>
    public required IReadOnlyList<IPNetwork> BypassV4 { get; init; }
    public required IReadOnlyList<IPNetwork> BypassV6 { get; init; }
}
