/*
 * Immutable description of a Linux TUN setup: interface name, addresses and prefixes, DNS listen
 * addresses, MTU, which IP families to hijack, bypass networks, loop-break cgroup or uid, and
 * routing table number.
 */
using System.Collections.Generic;
using System.Net;

namespace Draretix.Net.Tun2socks.Platform.Linux;

internal sealed record LinuxNetworkPlan
{
    /// <summary>
    /// Every property is required, so each one must be set at construction, including the nullable
    /// ones.
    /// </summary>
    public required string InterfaceName { get; init; }

    public required IPAddress TunAddressV4 { get; init; }
    public required byte TunPrefixV4 { get; init; }

    /// <summary>
    /// Required yet nullable, so null is allowed but must be assigned explicitly.
    /// </summary>
    public required IPAddress? TunAddressV6 { get; init; }
    public required byte TunPrefixV6 { get; init; }

    public required IPAddress DnsListenV4 { get; init; }
    public required IPAddress? DnsListenV6 { get; init; }

    public required uint Mtu { get; init; }

    public required bool HijackIpv4 { get; init; }
    public required bool HijackIpv6 { get; init; }

    public required IReadOnlyList<IPNetwork> BypassV4 { get; init; }
    public required IReadOnlyList<IPNetwork> BypassV6 { get; init; }

    public required string? LoopbreakCgroup { get; init; }
    public required uint? LoopbreakUid { get; init; }

    public required int RouteTable { get; init; }
}
