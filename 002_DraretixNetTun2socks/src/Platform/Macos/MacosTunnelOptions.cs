using System.Net;
using Microsoft.Extensions.Logging;

namespace Draretix.Net.Tun2socks.Platform.Macos;

public sealed record MacosTunnelOptions
{
    /// <summary>"utunN" asks for that unit; "utun" lets the kernel pick the next free one.</summary>
    public string AdapterName { get; init; } = "utun";

    public int Mtu { get; init; } = 1500;

    public bool HijackIpv4 { get; init; } = true;
    public bool HijackIpv6 { get; init; } = true;

    public IPAddress TunAddressV4 { get; init; } = IPAddress.Parse("10.7.0.2");
    public IPAddress TunAddressV6 { get; init; } = IPAddress.Parse("fd00:7::2");
    public int       TunPrefixV6  { get; init; } = 64;

    /// <summary>Also the point-to-point peer of the utun.</summary>
    public IPAddress DnsListenV4 { get; init; } = IPAddress.Parse("10.7.0.1");
    public IPAddress DnsListenV6 { get; init; } = IPAddress.Parse("fd00:7::1");
    public int       DnsPort     { get; init; } = 53;

    public IPNetwork FakeIpRangeV4 { get; init; } = IPNetwork.Parse("198.18.0.0/15");
    public IPNetwork FakeIpRangeV6 { get; init; } = IPNetwork.Parse("fc00:fac6::/32");

    /// <summary>Extra IPv4 destinations kept out of the tunnel. Empty by default.</summary>
    public IReadOnlyList<IPNetwork> BypassV4 { get; init; } = Array.Empty<IPNetwork>();
    /// <summary>See <see cref="BypassV4"/>.</summary>
    public IReadOnlyList<IPNetwork> BypassV6 { get; init; } = Array.Empty<IPNetwork>();

    public ILoggerFactory? LoggerFactory { get; init; }
}
