using System.Net;
using System.Net.Sockets;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;

namespace Draretix.Net.Tun2socks.Platform.Macos;

/// <summary>
/// Configures a utun for full-traffic capture and records the inverse of each route it installs, so
/// that Dispose can remove them again in reverse order.
/// </summary>
[SupportedOSPlatform("macos")]
internal sealed class MacosNetworkConfigurator : IDisposable
{
    private readonly MacosNetworkPlan _plan;
    private readonly PhysicalUplink _uplink;
    private readonly ILogger _logger;
    private bool _applied;
    /// <summary>
    /// Holds one (tool, arguments) entry for each route that was added. Entries are appended in
    /// Apply order and replayed from last to first.
    /// </summary>
    private readonly List<(string Tool, string Arguments)> _undo = new();

    public MacosNetworkConfigurator(MacosNetworkPlan plan, PhysicalUplink uplink, ILogger logger)
    {
        _plan = plan;
        _uplink = uplink;
        _logger = logger;
    }

    public void Apply()
    {
        // This is set before any command runs, so a critical ifconfig that throws partway still
        // lets Dispose undo the routes that were already installed.
        _applied = true;

        var name = _plan.InterfaceName;
        var hijack4 = _plan.HijackIpv4;
        // IPv6 is hijacked only when the plan both requests it and provides a tun address for it.
        // Without an IPv6 address there is nothing to route ::/1 at.
        var hijack6 = _plan.HijackIpv6 && _plan.TunAddressV6 is not null;

        // Bring up the utun point-to-point: local address + the peer = DNS listen address. IPv6
        // (`inet6`) comes alongside when dual-stack is in play.
        RunIfconfig(true, $"{name} inet {_plan.TunAddressV4} {_plan.DnsListenV4} up");
        // A failed MTU change is logged and tolerated rather than thrown. The interface still
        // works at the kernel's default MTU.
        RunIfconfig(false, $"{name} mtu {_plan.Mtu}");
        MacosConfigLog.Address(_logger, _plan.TunAddressV4.ToString());

        if (hijack6 && _plan.TunAddressV6 is { } v6)
        {
            RunIfconfig(true, $"{name} inet6 {v6} prefixlen {_plan.TunPrefixV6}");
            MacosConfigLog.Address(_logger, v6.ToString());
        }

        // Two-halves default route (0/1 + 128/1, one pair per family): more specific than any
        // existing default route. IPv6 halves only when IPv6 is hijacked.
        if (hijack4)
        {
            AddRoute("-n add -inet 0.0.0.0/1 -interface " + name, "-n delete -inet 0.0.0.0/1 -interface " + name);
            AddRoute("-n add -inet 128.0.0.0/1 -interface " + name, "-n delete -inet 128.0.0.0/1 -interface " + name);
        }

        if (hijack6)
        {
            AddRoute("-n add -inet6 ::/1 -interface " + name, "-n delete -inet6 ::/1 -interface " + name);
            AddRoute("-n add -inet6 8000::/1 -interface " + name, "-n delete -inet6 8000::/1 -interface " + name);
        }

        // Loop-break: a default route scoped to the physical interface, so traffic bound to that
        // interface keeps leaving through it while the two halves are live.
        if (hijack4) AddScopedDefault(ipv6: false, gateway: _uplink.GatewayV4);
        // These must come after the halves are installed. Without them, traffic bound to the
        // physical interface would match a /1 and loop back into the tun.
        if (hijack6) AddScopedDefault(ipv6: true, gateway: _uplink.GatewayV6);

        // Host bypass for the uplink's DNS servers
        foreach (var dns in _uplink.DnsServers)
        {
            // An IPv6 resolver is skipped when IPv6 is not hijacked. Its traffic already leaves
            // through the physical default route, so a host route would add nothing.
            if (dns.AddressFamily == AddressFamily.InterNetworkV6 && !hijack6)
                continue;

            AddBypassHost(dns);
        }

        // Bypass the configured networks via the physical gateway.
        if (hijack4)
        {
            foreach (var net in _plan.BypassV4)
                AddBypassNet(ipv6: false, net, _uplink.GatewayV4);
        }

        if (hijack6)
        {
            foreach (var net in _plan.BypassV6)
                AddBypassNet(ipv6: true, net, _uplink.GatewayV6);
        }
    }

    private void AddRoute(string addArgs, string delArgs)
    {
        RunRoute(true, addArgs);
        // The delete is recorded only after the add succeeds. A failing critical add throws before
        // this point, so its undo entry is never queued.
        _undo.Add(("route", delArgs));
        MacosConfigLog.Route(_logger, addArgs);
    }

    private void AddScopedDefault(bool ipv6, IPAddress? gateway)
    {
        if (gateway is null)
        {
            // No physical gateway of this family — the loop-break can't be pinned. The unscoped
            // two-halves still go live; flag it so a "nothing reaches the internet" report has a
            // breadcrumb.
            MacosConfigLog.ScopedDefaultSkipped(_logger, ipv6 ? "IPv6" : "IPv4");
            return;
        }

        var gatewayString = GatewayString(gateway, ipv6);
        if (gatewayString is null)
        {
            MacosConfigLog.ScopedDefaultSkipped(_logger, ipv6 ? "IPv6" : "IPv4");
            return;
        }

        var family = ipv6 ? "-inet6 " : string.Empty;
        // These exact arguments serve both for the pre-clean and for the undo entry, so teardown
        // removes the same scoped route that was added.
        var delArgs = $"-n delete {family}-ifscope {_uplink.Name} default {gatewayString}";

        // Clear a stale identical scoped default first
        ExecFile("route", delArgs);
        RunRoute(false, $"-n add {family}-ifscope {_uplink.Name} default {gatewayString}");

        // The undo entry is queued even if the non-critical add failed. Deleting a route that is
        // not present then only shows up as a CommandFailed warning in Dispose.
        _undo.Add(("route", delArgs));
        MacosConfigLog.ScopedDefault(_logger, _uplink.Name, gatewayString);
    }

    private void AddBypassHost(IPAddress dns)
    {
        var ipv6 = dns.AddressFamily == AddressFamily.InterNetworkV6;
        var gateway = ipv6 ? _uplink.GatewayV6 : _uplink.GatewayV4;
        if (gateway is null)
        {
            MacosConfigLog.BypassSkipped(_logger, dns.ToString());
            return;
        }

        var gatewayString = GatewayString(gateway, ipv6);
        if (gatewayString is null)
        {
            MacosConfigLog.BypassSkipped(_logger, dns.ToString());
            return;
        }

        var family = ipv6 ? "-inet6" : "-inet";
        // Non-critical, because a host route may already exist for the same resolver. Listing the
        // same server twice produces one failed add and a duplicate undo entry.
        RunRoute(false, $"-n add {family} {dns} {gatewayString}");
        _undo.Add(("route", $"-n delete {family} {dns} {gatewayString}"));
        MacosConfigLog.Bypass(_logger, dns.ToString());
    }

    private void AddBypassNet(bool ipv6, IPNetwork net, IPAddress? gateway)
    {
        if (gateway is null)
        {
            MacosConfigLog.BypassSkipped(_logger, net.ToString());
            return;
        }

        var gatewayString = GatewayString(gateway, ipv6);
        if (gatewayString is null)
        {
            MacosConfigLog.BypassSkipped(_logger, net.ToString());
            return;
        }

        var family = ipv6 ? "-inet6" : "-inet";
        var prefix = $"{net.BaseAddress}/{net.PrefixLength}";
        RunRoute(false, $"-n add {family} {prefix} {gatewayString}");
        _undo.Add(("route", $"-n delete {family} {prefix} {gatewayString}"));
        MacosConfigLog.Bypass(_logger, prefix);
    }

    private string? GatewayString(IPAddress gateway, bool ipv6)
    {
        // A link-local IPv6 gateway needs the interface suffix (fe80::1%en0).
        if (ipv6 && gateway.IsIPv6LinkLocal)
            return $"{gateway}%{_uplink.Name}";

        return gateway.ToString();
    }

    /// <summary>
    /// Undo what <see cref="Apply"/> did, in reverse. Best-effort: a command that fails (e.g. a
    /// route already removed with the utun) is logged and skipped — never thrown, because this runs
    /// on every shutdown path and a teardown exception would mask the original shutdown reason.
    /// </summary>
    public void Dispose()
    {
        // Calling Dispose twice, or before Apply, does nothing. After a full teardown the
        // configurator can be applied again.
        if (!_applied)
            return;

        for (var i = _undo.Count - 1; i >= 0; i--)
        {
            var (tool, arguments) = _undo[i];
            // ExecFile never throws, so one failing delete cannot stop the deletes that follow it.
            var (exit, error) = ExecFile(tool, arguments);
            if (exit != 0)
                MacosConfigLog.CommandFailed(_logger, $"{tool} {arguments}", exit, error.Trim());
        }

        _undo.Clear();
        _applied = false;
    }

    private void RunIfconfig(bool critical, string arguments) => Run(critical, "ifconfig", arguments);

    private void RunRoute(bool critical, string arguments) => Run(critical, "route", arguments);

    private void Run(bool critical, string file, string arguments)
    {
        var (exit, error) = ExecFile(file, arguments);
        if (exit == 0)
            return;

        // Critical commands throw; the others are logged and tolerated.
        if (critical)
            throw new InvalidOperationException($"`{file} {arguments}` failed (exit {exit}): {error.Trim()}");

        MacosConfigLog.CommandFailed(_logger, $"{file} {arguments}", exit, error.Trim());
    }

    /// <summary>
    /// Returns exit code 127 with the exception message when the process cannot be started, so
    /// callers handle a missing tool the same way as a failed command.
    /// </summary>
    private static (int ExitCode, string StandardError) ExecFile(string file, string arguments)
    {
        try
        {
            var startInfo = new System.Diagnostics.ProcessStartInfo(file, arguments)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };

            using var process = System.Diagnostics.Process.Start(startInfo)!;
            // Stderr is drained before stdout. Both streams are redirected, so neither may be left
            // unread long enough for its pipe buffer to fill.
            var error = process.StandardError.ReadToEnd();
            process.StandardOutput.ReadToEnd();
            // The 5000 ms wait result is ignored. ExitCode is read right after it, which would
            // throw if the process were still running.
            process.WaitForExit(5000);
            return (process.ExitCode, error);
        }
        catch (Exception ex)
        {
            return (127, ex.Message);
        }
    }
}

internal static partial class MacosConfigLog
{
    [LoggerMessage(Level = LogLevel.Debug, EventId = 300,
        Message = "tun address {Address}")]
    public static partial void Address(ILogger logger, string address);

    [LoggerMessage(Level = LogLevel.Debug, EventId = 301,
        Message = "route `route {Route}`")]
    public static partial void Route(ILogger logger, string route);

    [LoggerMessage(Level = LogLevel.Debug, EventId = 302,
        Message = "bypass {Network}")]
    public static partial void Bypass(ILogger logger, string network);

    [LoggerMessage(Level = LogLevel.Warning, EventId = 303,
        Message = "`{Command}` failed (exit {Exit}): {Error}")]
    public static partial void CommandFailed(ILogger logger, string command, int exit, string error);

    [LoggerMessage(Level = LogLevel.Warning, EventId = 304,
        Message = "DNS/bypass {Network} skipped — no usable physical gateway for its family")]
    public static partial void BypassSkipped(ILogger logger, string network);

    [LoggerMessage(Level = LogLevel.Debug, EventId = 305,
        Message = "scoped default via {Interface} {Gateway} (loop-break)")]
    public static partial void ScopedDefault(ILogger logger, string @interface, string gateway);

    [LoggerMessage(Level = LogLevel.Warning, EventId = 306,
        Message = "{Family} loop-break scoped default skipped — no physical gateway; the proxy's upstream may be unreachable under the hijack")]
    public static partial void ScopedDefaultSkipped(ILogger logger, string family);
}
