using System.Net;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Draretix.Net.Tun2socks.Platform.Macos;

/// <summary>Entrypoints for creating a <see cref="ISystemTunnelDevice"/> on macOS.</summary>
public static class MacosTunnel
{
    /// <summary>True where the macOS backend can run. Has no side effects.</summary>
    [SupportedOSPlatformGuard("macos")]
    public static bool IsSupported => OperatingSystem.IsMacOS();

    /// <summary>
    /// Creates the tunnel device: opens the <c>utun</c>, discovers the physical uplink and prepares
    /// the host network configuration together with the map DNS options. Requires root.
    /// </summary>
    [SupportedOSPlatform("macos")]
    public static ISystemTunnelDevice Create(MacosTunnelOptions options)
    {
        // Validation and the root check come before the utun is opened, so a failure here leaves
        // nothing to tear down.
        ArgumentNullException.ThrowIfNull(options);
        if (!IsSupported) throw new PlatformNotSupportedException("MacosTunnel requires macOS.");
        EnsureElevated();

        // With no logger factory, logging goes to a no-op logger.
        ILogger logger = (options.LoggerFactory ?? NullLoggerFactory.Instance).CreateLogger("Draretix.Net.Tun2socks.Macos");

        var adapter = MacosTunAdapter.Create(options.AdapterName, options.Mtu);
        try
        {
            // Discover the physical uplink after opening the tunnel so the utun itself is excluded.
            var uplink = MacosUplink.Discover(adapter.InterfaceName);

            // IPv6 DNS listen address and fake range stay null unless IPv6 is hijacked, so the
            // nameserver only serves v6 when routing sends it there.
            var mappedDns = BuildMappedDns(options);
            var configurator = new MacosNetworkConfigurator(BuildPlan(options, adapter.InterfaceName), uplink, logger);

            return new MacosTunnelDevice(adapter, uplink, mappedDns, configurator);
        }
        catch
        {
            // Tear down the utun if anything in discovery/setup fails, so the process
            // doesn't exit with a leftover interface that the host has to remove by hand.
            adapter.Dispose();
            // Rethrowing with a bare throw keeps the original stack trace after the adapter is
            // cleaned up.
            throw;
        }
    }

    /// <summary>
    /// Discovers the physical uplink from the current network state without opening the tunnel —
    /// useful to inspect what the backend would use. Requires root.
    /// </summary>
    [SupportedOSPlatform("macos")]
    public static PhysicalUplink DiscoverUplink() => MacosUplink.Discover(null);

    [SupportedOSPlatform("macos")]
    private static void EnsureElevated()
    {
        if (MacosNative.Geteuid() != 0)
            throw new UnauthorizedAccessException("Creating a utun device and editing routes requires root.");
    }

    private static MappedDnsOptions BuildMappedDns(MacosTunnelOptions o) => new()
    {
        ListenAddress = o.DnsListenV4,
        ListenAddressV6 = o.HijackIpv6 ? o.DnsListenV6 : null,
        ListenPort = o.DnsPort,
        FakeIpRange = o.FakeIpRangeV4,
        FakeIpRangeV6 = o.HijackIpv6 ? o.FakeIpRangeV6 : null,
    };

    /// <summary>
    /// Bypass lists are emptied for any family that is not hijacked, since no route for that family
    /// goes through the tunnel.
    /// </summary>
    private static MacosNetworkPlan BuildPlan(MacosTunnelOptions o, string interfaceName)
    {
        var plan = new MacosNetworkPlan
        {
            InterfaceName = interfaceName,
            TunAddressV4 = o.TunAddressV4,
            TunAddressV6 = o.HijackIpv6 ? o.TunAddressV6 : null,
            TunPrefixV6 = (byte)o.TunPrefixV6,
            DnsListenV4 = o.DnsListenV4,
            Mtu = (uint)o.Mtu,
            HijackIpv4 = o.HijackIpv4,
            HijackIpv6 = o.HijackIpv6,
            BypassV4 = o.HijackIpv4 ? o.BypassV4 : Array.Empty<IPNetwork>(),
            BypassV6 = o.HijackIpv6 ? o.BypassV6 : Array.Empty<IPNetwork>(),
        };

        return plan;
    }
}
