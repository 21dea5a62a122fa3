/*
 * Immutable bundle of the TUN addresses and prefix lengths, DNS listen addresses, MTU, per-family
 * hijack switches and bypass networks used to configure Windows networking. Every property must be
 * set at construction and cannot change afterward.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;

namespace Draretix.Net.Tun2socks.Platform.Windows;

internal sealed record WindowsNetworkPlan
{
    public required IPAddress TunAddressV4 { get; init; }
    public required byte TunPrefixV4 { get; init; }
    public required IPAddress? TunAddressV6 { get; init; }
    public required byte TunPrefixV6 { get; init; }
    public required IPAddress DnsListenV4 { get; init; }
    public required IPAddress? DnsListenV6 { get; init; }
    public required uint Mtu { get; init; }
    public required bool HijackIpv4 { get; init; }
    public required bool HijackIpv6 { get; init; }
    /// <summary>
    /// Bypass networks are kept in separate IPv4 and IPv6 lists, matching the per-family address
    /// fields.
    /// </summary>
    public required IReadOnlyList<IPNetwork> BypassV4 { get; init; }
    public required IReadOnlyList<IPNetwork> BypassV6 { get; init; }
}
