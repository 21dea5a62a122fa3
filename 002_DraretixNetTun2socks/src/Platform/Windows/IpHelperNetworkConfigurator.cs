/*
 * Configures a tunnel interface through Windows IP Helper calls and undoes those changes on
 * dispose. Apply assigns the tunnel addresses, sets MTU and metric, points the interface DNS at
 * the plan's listener and installs split default routes through the tunnel. When any family is
 * hijacked, it also pins the uplink's DNS servers and the bypass prefixes to the physical gateway,
 * then flushes the resolver cache. Each address and each newly created route is recorded, and
 * Dispose deletes those rows. ConfigLog provides the source-generated log calls used along the
 * way.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace Draretix.Net.Tun2socks.Platform.Windows;

/// <summary>Applies and reverts the tunnel's address, routes, DNS and metric over IP Helper.</summary>
internal sealed class IpHelperNetworkConfigurator : IDisposable
{
    /// <summary>
    /// Returned when the address or route is already present; both AddAddress and AddRoute accept
    /// it as success rather than throwing.
    /// </summary>
    private const uint ErrorObjectAlreadyExists = 5010;

    private readonly ulong _tunLuid;
    private readonly Guid _tunGuid;
    private readonly PhysicalUplink _uplink;
    private readonly WindowsNetworkPlan _plan;
    private readonly ILogger _logger;

    // Change log: only what WE added, so dispose removes exactly it, nothing inherited.
    private readonly List<IpHelperInterop.MIB_IPFORWARD_ROW2> _routes = [];
    /// <summary>
    /// Unlike routes, an address row is recorded even when it already existed, so Dispose deletes
    /// it either way.
    /// </summary>
    private readonly List<IpHelperInterop.MIB_UNICASTIPADDRESS_ROW> _addresses = [];
    /// <summary>
    /// Gates Dispose: nothing is deleted unless Apply was entered at least once.
    /// </summary>
    private bool _applied;

    public IpHelperNetworkConfigurator(
        ulong tunLuid, Guid tunGuid, PhysicalUplink uplink, WindowsNetworkPlan plan, ILogger logger)
    {
        _tunLuid = tunLuid;
        _tunGuid = tunGuid;
        _uplink = uplink;
        _plan = plan;
        _logger = logger;
    }

    /// <summary>
    /// Applies the plan. On any failure the caller disposes this object, which undoes every change
    /// already made - all-or-nothing.
    /// </summary>
    public void Apply()
    {
        // Set before any change, so a throw from a later step still lets Dispose walk whatever the
        // lists hold.
        _applied = true;

        AddAddress(_plan.TunAddressV4, _plan.TunPrefixV4);
        // The IPv6 address is added only when IPv6 hijack is on and the plan carries an address;
        // otherwise the tunnel stays IPv4-only.
        if (_plan.HijackIpv6 && _plan.TunAddressV6 is { } v6Address)
        {
            AddAddress(v6Address, _plan.TunPrefixV6);
        }

        SetInterfaceMtuMetric(IpHelperInterop.AF_INET);
        if (_plan.HijackIpv6)
        {
            SetInterfaceMtuMetric(IpHelperInterop.AF_INET6);
        }

        if (_plan.HijackIpv4)
        {
            // SetDns throws on failure, which aborts Apply before any route is installed.
            SetDns(_plan.DnsListenV4, ipv6: false);
        }

        if (_plan.HijackIpv6 && _plan.DnsListenV6 is { } dnsV6)
        {
            SetDns(dnsV6, ipv6: true);
        }

        // Two /1 halves: more specific than any existing default route, without replacing it.
        if (_plan.HijackIpv4)
        {
            AddRoute(_tunLuid, 0, IPAddress.Parse("0.0.0.0"), 1, IPAddress.Any, metric: 1);
            AddRoute(_tunLuid, 0, IPAddress.Parse("128.0.0.0"), 1, IPAddress.Any, metric: 1);
        }

        if (_plan.HijackIpv6)
        {
            AddRoute(_tunLuid, 0, IPAddress.Parse("::"), 1, IPAddress.IPv6Any, metric: 1);
            AddRoute(_tunLuid, 0, IPAddress.Parse("8000::"), 1, IPAddress.IPv6Any, metric: 1);
        }

        // With neither family hijacked, the addresses, MTU and metric stay applied, but no uplink
        // pins, bypass routes or cache flush are added.
        if (!_plan.HijackIpv4 && !_plan.HijackIpv6)
        {
            return;
        }

        // Pin the proxy's upstream DNS to the physical uplink.
        foreach (var dnsServer in _uplink.DnsServers)
        {
            // Host routes (/32 or /128) through the uplink gateway keep the proxy's upstream DNS
            // out of the /1 tunnel routes. A server is skipped when its family has no gateway or
            // no positive interface index.
            if (dnsServer.AddressFamily == AddressFamily.InterNetwork && _uplink.GatewayV4 is { } gw4 &&
                _uplink.IndexV4 > 0)
            {
                // Uplink routes identify the interface by index with a zero LUID, the reverse of
                // the tunnel routes.
                AddRoute(0, (uint)_uplink.IndexV4, dnsServer, 32, gw4, metric: 1);
            }
            else if (dnsServer.AddressFamily == AddressFamily.InterNetworkV6 && _uplink.GatewayV6 is { } gw6 &&
                     _uplink.IndexV6 > 0)
            {
                AddRoute(0, (uint)_uplink.IndexV6, dnsServer, 128, gw6, metric: 1);
            }
        }

        // Bypass prefixes are silently skipped when the uplink lacks an IPv4 gateway or index.
        foreach (var bypass in _plan.BypassV4)
        {
            if (_uplink.GatewayV4 is { } gw && _uplink.IndexV4 > 0)
            {
                AddRoute(0, (uint)_uplink.IndexV4, bypass.BaseAddress, (byte)bypass.PrefixLength, gw, metric: 1);
            }
        }

        foreach (var bypass in _plan.BypassV6)
        {
            if (_uplink.GatewayV6 is { } gw && _uplink.IndexV6 > 0)
            {
                AddRoute(0, (uint)_uplink.IndexV6, bypass.BaseAddress, (byte)bypass.PrefixLength, gw, metric: 1);
            }
        }

        TryFlushDnsCache();
    }

    private void AddAddress(IPAddress address, byte prefixLength)
    {
        IpHelperInterop.InitializeUnicastIpAddressEntry(out var row);
        row.InterfaceLuid = _tunLuid;
        row.Address = IpHelperInterop.SOCKADDR_INET.FromIp(address);
        row.OnLinkPrefixLength = prefixLength;

        var error = IpHelperInterop.CreateUnicastIpAddressEntry(in row);
        // Already present counts as ours: re-applying must never delete a deterministic address.
        if (error is not IpHelperInterop.NO_ERROR and not ErrorObjectAlreadyExists)
        {
            throw new InvalidOperationException(
                $"CreateUnicastIpAddressEntry({address}/{prefixLength}) failed: Win32 {error}.");
        }

        _addresses.Add(row);
        ConfigLog.Address(_logger, address.ToString(), prefixLength);
    }

    /// <summary>
    /// Callers name the interface either by LUID with index 0 or by index with LUID 0.
    /// </summary>
    private void AddRoute(ulong luid, uint ifIndex, IPAddress network, byte prefixLength, IPAddress nextHop, uint metric)
    {
        IpHelperInterop.InitializeIpForwardEntry(out var row);
        row.InterfaceLuid = luid;
        row.InterfaceIndex = ifIndex;
        row.DestinationPrefix = new IpHelperInterop.IP_ADDRESS_PREFIX
        {
            Prefix = IpHelperInterop.SOCKADDR_INET.FromIp(network),
            PrefixLength = prefixLength
        };
        row.NextHop = IpHelperInterop.SOCKADDR_INET.FromIp(nextHop);
        row.Metric = metric;

        var error = IpHelperInterop.CreateIpForwardEntry2(in row);
        if (error is not IpHelperInterop.NO_ERROR and not ErrorObjectAlreadyExists)
        {
            throw new InvalidOperationException(
                $"CreateIpForwardEntry2({network}/{prefixLength}) failed: Win32 {error}.");
        }

        // Only routes this call created are recorded; pre-existing ones are left for their owner.
        if (error == IpHelperInterop.NO_ERROR)
        {
            _routes.Add(row);
        }
        // Logged for pre-existing routes too, although those are not recorded.
        ConfigLog.Route(_logger, network.ToString(), prefixLength);
    }

    /// <summary>
    /// Reads the current interface row and writes it back with the plan's MTU and a fixed metric of
    /// 1, with automatic metric turned off. A failure on either the read or the write is logged as
    /// a warning and does not stop Apply.
    /// </summary>
    private void SetInterfaceMtuMetric(ushort family)
    {
        var row = new IpHelperInterop.MIB_IPINTERFACE_ROW { Family = family, InterfaceLuid = _tunLuid };
        var error = IpHelperInterop.GetIpInterfaceEntry(ref row);
        if (error != IpHelperInterop.NO_ERROR)
        {
            ConfigLog.InterfaceSkipped(_logger, family, "get", error);
            return;
        }

        row.NlMtu = _plan.Mtu;
        row.Metric = 1;
        row.UseAutomaticMetric = 0;
        if (family == IpHelperInterop.AF_INET)
        {
            row.SitePrefixLength = 0;
        }

        error = IpHelperInterop.SetIpInterfaceEntry(ref row);
        if (error != IpHelperInterop.NO_ERROR)
        {
            // The tunnel still works without the metric/MTU; continuing is acceptable.
            ConfigLog.InterfaceSkipped(_logger, family, "set", error);
        }
    }

    private void SetDns(IPAddress server, bool ipv6)
    {
        // The name server string is passed as an unmanaged UTF-16 pointer. It is freed in finally
        // whether the call succeeds or throws.
        var nameServer = Marshal.StringToCoTaskMemUni(server.ToString());
        try
        {
            var settings = new IpHelperInterop.DNS_INTERFACE_SETTINGS
            {
                Version = IpHelperInterop.DNS_INTERFACE_SETTINGS_VERSION1,
                Flags = IpHelperInterop.DNS_SETTING_NAMESERVER | (ipv6
                    ? IpHelperInterop.DNS_SETTING_IPV6
                    : 0),
                NameServer = nameServer
            };

            // This call names the adapter by GUID, while the address and route calls use its LUID.
            var error = IpHelperInterop.SetInterfaceDnsSettings(_tunGuid, in settings);
            // Fatal: without our nameserver the mapped DNS cannot be reached, so failing here triggers the
            // all-or-nothing unwind instead of silently routing DNS elsewhere.
            if (error != IpHelperInterop.NO_ERROR)
            {
                throw new InvalidOperationException($"SetInterfaceDnsSettings({server}) failed: Win32 {error}.");
            }

            ConfigLog.Dns(_logger, server.ToString());
        }
        finally
        {
            Marshal.FreeCoTaskMem(nameServer);
        }
    }

    /// <summary>
    /// Clears names cached before the tunnel, so later lookups go through the newly set DNS server.
    /// Only the two missing-DLL/export exceptions are swallowed.
    /// </summary>
    private static void TryFlushDnsCache()
    {
        try
        {
            IpHelperInterop.DnsFlushResolverCache();
        }
        catch (DllNotFoundException)
        {
            // The flush is an optimization only; skip it when the DLL or export is absent.
        }
        catch (EntryPointNotFoundException)
        {
        }
    }

    /// <summary>
    /// Removes the recorded routes first, then the recorded addresses. It returns early if Apply
    /// never ran.
    /// </summary>
    public void Dispose()
    {
        if (!_applied)
        {
            return;
        }

        // Best-effort, routes before addresses; each delete may fail independently so as much as possible is undone.
        foreach (var row in _routes)
        {
            // Return codes are ignored, so one failed delete does not stop the rest.
            IpHelperInterop.DeleteIpForwardEntry2(in row);
        }

        foreach (var row in _addresses)
        {
            IpHelperInterop.DeleteUnicastIpAddressEntry(in row);
        }

        // DNS settings live on the device and go with adapter teardown.
        _routes.Clear();
        // Clearing the lists and resetting the flag makes a repeat Dispose a no-op.
        _addresses.Clear();
        _applied = false;
    }
}

internal static partial class ConfigLog
{
    /// <summary>
    /// Event ids 100–102 are debug traces of each applied address, route and DNS server.
    /// </summary>
    [LoggerMessage(EventId = 100, Level = LogLevel.Debug, Message = "tun address {Address}/{Prefix}")]
    public static partial void Address(ILogger logger, string address, byte prefix);

    [LoggerMessage(EventId = 101, Level = LogLevel.Debug, Message = "route {Network}/{Prefix}")]
    public static partial void Route(ILogger logger, string network, byte prefix);

    [LoggerMessage(EventId = 102, Level = LogLevel.Debug, Message = "tun dns {Server}")]
    public static partial void Dns(ILogger logger, string server);

    /// <summary>
    /// Phase is "get" or "set", telling which half of SetInterfaceMtuMetric failed.
    /// </summary>
    [LoggerMessage(
        EventId = 103,
        Level = LogLevel.Warning,
        Message = "interface MTU/metric {Phase} skipped (family={Family}, Win32 {Error})")]
    public static partial void InterfaceSkipped(ILogger logger, ushort family, string phase, uint error);

    /// <summary>
    /// Logged by tunnel creation when IPv6 hijack was requested but the uplink has no IPv6 source
    /// address.
    /// </summary>
    [LoggerMessage(
        EventId = 104,
        Level = LogLevel.Warning,
        Message = "IPv6 hijack requested but the uplink has no global IPv6 address; capturing IPv4 only")]
    public static partial void Ipv6HijackDowngraded(ILogger logger);
}
