using System.Net;
using Microsoft.Extensions.Logging;

namespace Draretix.Net.Tun2socks.Platform.Linux;

/// <summary>
/// Init-only settings consumed by LinuxTunnel.Create. The IPv6 address, DNS listener, fake range
/// and bypass list only take effect when HijackIpv6 is true.
/// </summary>
public sealed record LinuxTunnelOptions
{
    /// <summary>Requested interface name; the kernel may choose another.</summary>
    public string AdapterName { get; init; } = "draretix0";

    public int Mtu { get; init; } = 1500;

    public bool HijackIpv4 { get; init; } = true;
    public bool HijackIpv6 { get; init; } = true;

    public IPAddress TunAddressV4 { get; init; } = IPAddress.Parse("10.7.0.2");
    public int       TunPrefixV4  { get; init; } = 24;
    public IPAddress TunAddressV6 { get; init; } = IPAddress.Parse("fd00:7::2");
    public int       TunPrefixV6  { get; init; } = 64;

    public IPAddress DnsListenV4 { get; init; } = IPAddress.Parse("10.7.0.1");
    public IPAddress DnsListenV6 { get; init; } = IPAddress.Parse("fd00:7::1");
    public int       DnsPort     { get; init; } = 53;

    public IPNetwork FakeIpRangeV4 { get; init; } = IPNetwork.Parse("198.18.0.0/15");
    public IPNetwork FakeIpRangeV6 { get; init; } = IPNetwork.Parse("fc00:fac6::/32");

    /// <summary>Extra IPv4 destinations kept out of the tunnel. Empty by default.</summary>
    public System.Collections.Generic.IReadOnlyList<System.Net.IPNetwork> BypassV4 { get; init; } = System.Array.Empty<System.Net.IPNetwork>();
    /// <summary>See <see cref="BypassV4"/>.</summary>
    public System.Collections.Generic.IReadOnlyList<System.Net.IPNetwork> BypassV6 { get; init; } = System.Array.Empty<System.Net.IPNetwork>();

    /// <summary>
    /// The loopbreak fields default to null and, like RouteTable, are copied unchanged into the
    /// network plan.
    /// </summary>
    public string? LoopbreakCgroup { get; init; }

    public uint? LoopbreakUid { get; init; }

    public int RouteTable { get; init; } = 7777;

    /// <summary>
    /// Left null, Create substitutes a no-op logger factory.
    /// </summary>
    public ILoggerFactory? LoggerFactory { get; init; }
}
