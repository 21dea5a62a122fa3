/*
 * Builds a configured Linux TUN tunnel from an options record. Create checks the platform and
 * privileges, opens the adapter, then derives the uplink, the mapped-DNS settings and a network
 * plan, and wraps them all in a device whose network setup runs later. The adapter's reported
 * interface name, not the requested one, feeds both uplink discovery and the plan. Options for an
 * address family that is not hijacked reach neither the DNS settings nor the plan's address and
 * bypass fields.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Draretix.Net.Tun2socks.Platform.Linux;

/// <summary>
/// Factory for the Linux TUN tunnel. Consumer-facing surface of the library. On other platforms,
/// <see cref="IsSupported"/> is <c>false</c> and <see cref="Create"/> throws <see cref="PlatformNotSupportedException"/>.
/// </summary>
public static class LinuxTunnel
{
    [SupportedOSPlatformGuard("linux")]
    public static bool IsSupported => OperatingSystem.IsLinux() && File.Exists("/dev/net/tun");

    [SupportedOSPlatform("linux")]
    public static ISystemTunnelDevice Create(LinuxTunnelOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (!IsSupported)
            throw new PlatformNotSupportedException(
                "LinuxTunnel requires Linux with /dev/net/tun present.");

        // Privileges are checked before the adapter is opened, so a refused caller leaves no
        // device behind.
        EnsureElevated();

        // A null LoggerFactory falls back to the no-op factory, so the configurator always
        // receives a logger.
        var logger = (options.LoggerFactory ?? NullLoggerFactory.Instance).CreateLogger("Draretix.Net.Tun2socks.Linux");

        var adapter = LinuxTunAdapter.Create(options.AdapterName, options.Mtu);
        try
        {
            var uplink = LinuxUplink.Discover(adapter.InterfaceName);
            var mappedDns = BuildMappedDns(options);
            var plan = BuildPlan(options, adapter.InterfaceName);

            var configurator = new LinuxNetworkConfigurator(plan, uplink, logger);

            return new LinuxTunnelDevice(adapter, uplink, mappedDns, configurator);
        }
        catch
        {
            // Any failure after the adapter exists disposes it before rethrowing; on success the
            // returned device takes ownership of it.
            adapter.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Discovers the physical uplink without creating a tunnel. Useful as a preflight check.
    /// </summary>
    [SupportedOSPlatform("linux")]
    public static PhysicalUplink DiscoverUplink() => LinuxUplink.Discover(null);

    [SupportedOSPlatform("linux")]
    private static void EnsureElevated()
    {
        // Root passes outright; otherwise the effective capability set must contain CAP_NET_ADMIN.
        if (LinuxNative.Geteuid() == 0) return;
        if (LinuxNative.HasEffectiveCapability(LinuxNative.CAP_NET_ADMIN)) return;

        throw new UnauthorizedAccessException(
            "Creating a TUN device and editing routes requires root or the CAP_NET_ADMIN capability.");
    }

    /// <summary>
    /// With HijackIpv6 false, both IPv6 fields are null, leaving only the IPv4 listener and fake
    /// range.
    /// </summary>
    private static MappedDnsOptions BuildMappedDns(LinuxTunnelOptions o) => new()
    {
        ListenAddress   = o.DnsListenV4,
        ListenAddressV6 = o.HijackIpv6 ? o.DnsListenV6 : null,
        ListenPort      = o.DnsPort,
        FakeIpRange     = o.FakeIpRangeV4,
        FakeIpRangeV6   = o.HijackIpv6 ? o.FakeIpRangeV6 : null
    };

    /// <summary>
    /// With HijackIpv6 false, the IPv6 address and DNS listener become null and BypassV6 empty,
    /// while TunPrefixV6 is still copied; on the IPv4 side, HijackIpv4 false only empties BypassV4.
    /// </summary>
    private static LinuxNetworkPlan BuildPlan(LinuxTunnelOptions o, string interfaceName) => new()
    {
        InterfaceName = interfaceName,
        TunAddressV4  = o.TunAddressV4,
        TunPrefixV4   = (byte)o.TunPrefixV4,
        TunAddressV6  = o.HijackIpv6 ? o.TunAddressV6 : null,
        TunPrefixV6   = (byte)o.TunPrefixV6,
        DnsListenV4   = o.DnsListenV4,
        DnsListenV6   = o.HijackIpv6 ? o.DnsListenV6 : null,
        Mtu           = (uint)o.Mtu,
        HijackIpv4    = o.HijackIpv4,
        HijackIpv6    = o.HijackIpv6,
        BypassV4      = o.HijackIpv4 ? o.BypassV4 : Array.Empty<IPNetwork>(),
        BypassV6      = o.HijackIpv6 ? o.BypassV6 : Array.Empty<IPNetwork>(),
        LoopbreakCgroup = o.LoopbreakCgroup,
        LoopbreakUid    = o.LoopbreakUid,
        RouteTable      = o.RouteTable
    };
}
