using System.Runtime.Versioning;
using System.Security.Principal;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Draretix.Net.Tun2socks.Platform.Windows;

/// <summary>
/// Creates and configures a Windows tunnel: a Wintun adapter wired to the packet pump, its address,
/// routes, DNS and stack metric applied atomically.
/// </summary>
public static class WindowsTunnel
{
    /// <summary>
    /// <c>true</c> when the host satisfies the requirements: Windows 10 2004 (build 19041) or later,
    /// and elevation is available in practice — checked by <see cref="Create" /> at creation time.
    /// Safe to call on any platform.
    /// </summary>
    [SupportedOSPlatformGuard("windows10.0.19041.0")]
    public static bool IsSupported => OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041);

    /// <summary>
    /// Creates the adapter, configures it and hands back a device. Requires elevation in practice —
    /// Wintun adapter creation and address/route edits fail with an access error otherwise.
    /// </summary>
    [SupportedOSPlatform("windows10.0.19041.0")]
    public static ISystemTunnelDevice Create(WindowsTunnelOptions options)
    {
        // A null options object fails here, before any adapter exists.
        ArgumentNullException.ThrowIfNull(options);

        if (!IsSupported)
        {
            throw new PlatformNotSupportedException(
                "WindowsTunnel requires Windows 10 version 2004 (build 19041) or later.");
        }

        // Fail fast with a clear message instead of letting adapter creation or route edits throw later.
        EnsureElevated();

        var logger = (options.LoggerFactory ?? NullLoggerFactory.Instance).CreateLogger("Draretix.Net.Tun2socks.Windows");

        // The adapter is the first resource acquired; the catch below disposes it if any later
        // step throws.
        var adapter = WintunAdapter.Create(options.AdapterName, options.AdapterGuid, ClampRing(options.RingCapacity));
        try
        {
            // Discovery passes the new adapter's GUID so it is kept apart from the physical
            // uplink.
            var uplink = WindowsUplink.Discover(options.AdapterGuid);
            var hijackIpv6 = ResolveHijackV6(options.HijackIpv6, uplink);
            // Logged only when IPv6 was requested and then dropped for lack of an uplink IPv6
            // source.
            if (options.HijackIpv6 && !hijackIpv6)
            {
                ConfigLog.Ipv6HijackDowngraded(logger);
            }

            var mappedDns = BuildMappedDns(options, hijackIpv6);
            // Plan and mapped DNS share the same hijackIpv6 result, so the IPv6 fields stay
            // consistent with each other.
            var plan = BuildPlan(options, hijackIpv6);

            // Nothing is applied here; changes start only when ConfigureNetworkAsync runs.
            var configurator = new IpHelperNetworkConfigurator(adapter.Luid, options.AdapterGuid, uplink, plan, logger);

            return new WindowsTunnelDevice(adapter, uplink, mappedDns, configurator);
        }
        catch
        {
            // Only a failed creation disposes the adapter; on success ownership passes to the
            // returned device.
            adapter.Dispose();
            throw;
        }
    }

    /// <summary>
    /// One-shot discovery of the physical uplink (default routes, gateways, DNS) for the host that would be
    /// configured today. Requires Windows.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static PhysicalUplink DiscoverUplink() => WindowsUplink.Discover(Guid.Empty);

    /// <summary>Throws when the process is not elevated (Administrator).</summary>
    [SupportedOSPlatform("windows")]
    private static void EnsureElevated()
    {
        using var identity = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);
        if (!principal.IsInRole(WindowsBuiltInRole.Administrator))
        {
            throw new UnauthorizedAccessException(
                "Creating a Wintun adapter and editing routes requires elevation (Administrator).");
        }
    }

    private static uint ClampRing(uint requested) =>
        // Wintun rejects an invalid ring capacity, so the requested capacity is clamped to [128 KiB, 64 MiB].
        Math.Clamp(requested, 131072u, 67108864u);

    /// <summary>IPv6 hijack needs a usable uplink v6 address; otherwise AAAA stays unmapped and IPv4-only.</summary>
    internal static bool ResolveHijackV6(bool requested, PhysicalUplink uplink) =>
        requested && uplink.SourceV6 is not null;

    private static MappedDnsOptions BuildMappedDns(WindowsTunnelOptions o, bool hijackV6) =>
        new()
        {
            ListenAddress = o.DnsListenV4,
            ListenAddressV6 = hijackV6 ? o.DnsListenV6 : null,
            ListenPort = o.DnsPort,
            FakeIpRange = o.FakeIpRangeV4,
            // IPv4-only mode leaves the IPv6 fake range unset.
            FakeIpRangeV6 = hijackV6 ? o.FakeIpRangeV6 : null
        };

    private static WindowsNetworkPlan BuildPlan(WindowsTunnelOptions o, bool hijackV6) =>
        new()
        {
            TunAddressV4 = o.TunAddressV4,
            TunPrefixV4 = (byte)o.TunPrefixV4,
            TunAddressV6 = hijackV6 ? o.TunAddressV6 : null,
            TunPrefixV6 = (byte)o.TunPrefixV6,
            DnsListenV4 = o.DnsListenV4,
            DnsListenV6 = hijackV6 ? o.DnsListenV6 : null,
            Mtu = (uint)o.Mtu,
            HijackIpv4 = o.HijackIpv4,
            HijackIpv6 = hijackV6,
            BypassV4 = o.HijackIpv4 ? o.BypassV4 : [],
            BypassV6 = hijackV6 ? o.BypassV6 : []
        };
}

/// <summary>A configured Wintun tunnel. Disposing removes only the changes it added.</summary>
internal sealed class WindowsTunnelDevice : ISystemTunnelDevice
{
    private readonly WintunAdapter _adapter;
    private readonly IpHelperNetworkConfigurator _configurator;
    private int _disposed;

    internal WindowsTunnelDevice(
        WintunAdapter adapter, PhysicalUplink uplink, MappedDnsOptions mappedDns,
        IpHelperNetworkConfigurator configurator)
    {
        _adapter = adapter;
        Uplink = uplink;
        MappedDns = mappedDns;
        _configurator = configurator;
    }

    public IIpPacketChannel Channel => _adapter.Channel;
    public PhysicalUplink Uplink { get; }
    public MappedDnsOptions MappedDns { get; }

    /// <summary>Pins proxy egress sockets to the physical uplink on both address families; see <see cref="WindowsUplink.Protect" />.</summary>
    public void ProtectSocket(System.Net.Sockets.Socket socket)
    {
        ArgumentNullException.ThrowIfNull(socket);
        WindowsUplink.Protect(socket, Uplink.IndexV4, Uplink.IndexV6);
    }

    /// <summary>
    /// Applies the tunnel's address, DNS, routes and per-interface MTU. Throws on failure; disposing the
    /// device then undoes every step already applied.
    /// </summary>
    public ValueTask ConfigureNetworkAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        _configurator.Apply();
        return ValueTask.CompletedTask;
    }

    public ValueTask DisposeAsync()
    {
        // Exchange lets only the first caller, even among concurrent ones, run the teardown.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return ValueTask.CompletedTask;
        }

        // Routes and addresses are removed before the adapter they refer to is destroyed; the
        // adapter's removal also clears its DNS.
        _configurator.Dispose();
        _adapter.Dispose();

        return ValueTask.CompletedTask;
    }
}
