using System.Net;

namespace Draretix.Net.Tun2socks;

/// <summary>
/// Settings of the fake-IP DNS server inside the tunnel: where it listens and which ranges its fake
/// addresses come from.
/// </summary>
public sealed class MappedDnsOptions
{
    /// <summary>IPv4 address the DNS server answers on (inside the tunnel).</summary>
    public required IPAddress ListenAddress { get; init; }

    /// <summary>IPv6 address the DNS server answers on; null when IPv6 is not hijacked.</summary>
    public IPAddress? ListenAddressV6 { get; init; }

    /// <summary>UDP port the DNS server answers on.</summary>
    public int ListenPort { get; init; } = 53;

    /// <summary>Range the fake IPv4 addresses are taken from.</summary>
    public required IPNetwork FakeIpRange { get; init; }

    /// <summary>Range the fake IPv6 addresses are taken from; null when IPv6 is not hijacked.</summary>
    public IPNetwork? FakeIpRangeV6 { get; init; }

    /// <summary>Most hostnames mapped at once per family; the least recently used one is recycled after that.</summary>
    public int Capacity { get; init; } = 65_536;
}
