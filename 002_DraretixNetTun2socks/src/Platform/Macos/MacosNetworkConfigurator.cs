/*
 * Sets up a macOS tunnel interface and its routes by running ifconfig and route as child
 * processes, and records an inverse delete for every route it adds. Apply first addresses the
 * interface and checks the address against a fresh ifconfig read. It then adds the two /1 halves
 * for each captured family, a default route scoped to the physical uplink, host routes for the
 * uplink's resolvers and network routes for the plan's bypass lists. Every command goes through
 * ExecFile, which returns an exit code and stderr, and Run turns that into a throw for critical
 * steps or a warning for the rest. Dispose replays the recorded deletes newest first.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;

namespace Draretix.Net.Tun2socks.Platform.Macos;

/// <summary>
/// Applies the macOS hijack set by running <c>ifconfig(8)</c> and <c>route(8)</c>: the interface
/// addresses, the capture split, the scoped loop-break default and the bypass routes.
/// <para>
/// Each added route is logged at <see cref="LogLevel.Debug"/>. A non-critical command that exits
/// non-zero is logged at <see cref="LogLevel.Warning"/>, and a critical one throws.
/// </para>
/// <para>
/// Undo runs in reverse; each step's failure is logged and cleanup continues.
/// </para>
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("macos")]
internal sealed class MacosNetworkConfigurator(MacosNetworkPlan plan, PhysicalUplink uplink, ILogger logger) : IDisposable
{
    private readonly MacosNetworkPlan _plan   = plan;
    private readonly PhysicalUplink   _uplink = uplink;
    private readonly ILogger          _logger = logger;

    /// <summary>
    /// Set at the very start of Apply, so a Dispose after Apply threw partway still removes the
    /// routes added before the failure.
    /// </summary>
    private bool _applied;
    /// <summary>
    /// Inverse commands in the order their routes were added; only route entries are recorded, so
    /// the interface address and MTU stay as set.
    /// </summary>
    private readonly List<(string File, string Arguments)> _undo = [];

    /// <summary>
    /// Milliseconds to wait for a child's exit; ExecFile drops it to 250 after the first exit it
    /// fails to observe, and nothing raises it again.
    /// </summary>
    private int _exitWaitMs = 1000;

    public void Apply()
    {
        _applied = true;

        var name = _plan.InterfaceName;

        var hijackV4 = _plan.HijackIpv4;
        // IPv6 is captured only when the plan asks for it and also supplies a tun address, so a
        // missing address turns off every IPv6 step below, including the IPv6 resolver bypasses.
        var hijackV6 = _plan.HijackIpv6 && _plan.TunAddressV6 is not null;

        // Addressing: the tun address, with the DNS listener as the point-to-point peer.
        RunIfconfig(true, $"{name} inet {_plan.TunAddressV4} {_plan.DnsListenV4} up");

        // Non-critical: a rejected MTU is logged as a warning and setup goes on.
        RunIfconfig(false, $"{name} mtu {_plan.Mtu}");
        MacosConfigLog.Address(_logger, _plan.TunAddressV4.ToString());

        // Confirm the address took: every route below points at this interface, and one without
        // its address captures nothing.
        var snapshot = ExecFileStdout("ifconfig", name);
        MacosConfigLog.InterfaceSnapshot(_logger, name, snapshot.ReplaceLineEndings(" | "));
        // Ordinal substring test on the trimmed output; if ifconfig could not be run, the snapshot
        // is the "<unavailable: ...>" text instead, which does not hold the address, so setup
        // stops here too.
        if (!snapshot.Contains(_plan.TunAddressV4.ToString(), StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                $"{name} did not take the address {_plan.TunAddressV4} — the tunnel would capture nothing. " +
                $"`ifconfig {name}` reports: {snapshot.ReplaceLineEndings(" | ")}");
        }

        if (hijackV6)
        {
            // An IPv6 address goes in with its prefix length.
            if (_plan.TunAddressV6 is { } v6)
            {
                RunIfconfig(true, $"{name} inet6 {v6} prefixlen {_plan.TunPrefixV6}");
                MacosConfigLog.Address(_logger, v6.ToString());
            }
        }

        // Capture split.
        if (hijackV4)
        {
            // Together the two /1 halves cover every IPv4 address and are more specific than a /0
            // default, so they take precedence over the existing default route without deleting
            // it; both adds are critical and throw on failure.
            AddRoute($"-n add -inet 0.0.0.0/1 -interface {name}", $"-n delete -inet 0.0.0.0/1 -interface {name}");
            AddRoute($"-n add -inet 128.0.0.0/1 -interface {name}", $"-n delete -inet 128.0.0.0/1 -interface {name}");
        }

        if (hijackV6)
        {
            // The same split for IPv6: ::/1 and 8000::/1 together cover the whole address space.
            AddRoute($"-n add -inet6 ::/1 -interface {name}", $"-n delete -inet6 ::/1 -interface {name}");
            AddRoute($"-n add -inet6 8000::/1 -interface {name}", $"-n delete -inet6 8000::/1 -interface {name}");
        }

        // Loop-break, before the bypass.
        if (hijackV4)
        {
            // A missing gateway only logs a warning, and the capture routes stay in place either
            // way.
            AddScopedDefault(false, _uplink.GatewayV4);
        }

        if (hijackV6)
        {
            AddScopedDefault(true, _uplink.GatewayV6);
        }

        // DNS bypass routes — every configured resolver, not just the first.
        foreach (var dns in _uplink.DnsServers)
        {
            // When IPv6 is not captured, no /1 IPv6 routes exist for an IPv6 resolver to be pulled
            // into, so it needs no bypass.
            if (dns.AddressFamily == AddressFamily.InterNetworkV6 && !hijackV6)
            {
                continue;
            }

            AddBypassHost(dns);
        }

        // Proxy-target bypass, one network route per configured network with its own prefix length.
        if (hijackV4)
        {
            foreach (var net in _plan.BypassV4)
            {
                AddBypassNet(false, net, _uplink.GatewayV4);
            }
        }

        if (hijackV6)
        {
            foreach (var net in _plan.BypassV6)
            {
                AddBypassNet(true, net, _uplink.GatewayV6);
            }
        }
    }

    /// <summary>
    /// The delete is recorded only after the add succeeded, because a failed critical add throws
    /// before reaching the list.
    /// </summary>
    private void AddRoute(string addArgs, string delArgs)
    {
        RunRoute(true, addArgs);

        _undo.Add(("route", delArgs));
        MacosConfigLog.Route(_logger, addArgs);
    }

    private void AddScopedDefault(bool ipv6, IPAddress? gateway)
    {
        if (gateway is null)
        {
            MacosConfigLog.ScopedDefaultSkipped(_logger, ipv6 ? "IPv6" : "IPv4");
            return;
        }

        var gw = GatewayString(gateway, ipv6);

        if (gw is null)
        {
            MacosConfigLog.ScopedDefaultSkipped(_logger, ipv6 ? "IPv6" : "IPv4");
            return;
        }

        var family = ipv6 ? "-inet6 " : string.Empty;
        var args   = $"-n add {family}-ifscope {_uplink.Name} default {gw}";

        // A leftover scoped default would make the add fail, so it is deleted first — best-effort,
        // since on a clean machine there is none and the error is ignored.
        ExecFile("route", $"-n delete {family}-ifscope {_uplink.Name} default {gw}");

        // Non-critical: if the add still fails, the delete is recorded anyway, and Dispose's later
        // delete of it only logs a warning.
        RunRoute(false, args);

        var undoArgs = $"-n delete {family}-ifscope {_uplink.Name} default {gw}";

        _undo.Add(("route", undoArgs));
        MacosConfigLog.ScopedDefault(_logger, _uplink.Name, gw);
    }

    private void AddBypassHost(IPAddress dns)
    {
        var ipv6    = dns.AddressFamily == AddressFamily.InterNetworkV6;
        // The gateway follows the resolver's own family: an IPv4 resolver goes via GatewayV4 and
        // an IPv6 one via GatewayV6.
        var gateway = ipv6 ? _uplink.GatewayV6 : _uplink.GatewayV4;

        if (gateway is null)
        {
            MacosConfigLog.BypassSkipped(_logger, dns.ToString());
            return;
        }

        var gw = GatewayString(gateway, ipv6);

        if (gw is null)
        {
            MacosConfigLog.BypassSkipped(_logger, dns.ToString());
            return;
        }

        var family = ipv6 ? "-inet6" : "-inet";

        // A bare address with no prefix becomes a single-host route, more specific than the /1
        // halves, so traffic to this resolver leaves through the physical gateway.
        if (!RunRoute(false, $"-n add {family} {dns} {gw}"))
        {
            return;
        }

        _undo.Add(("route", $"-n delete {family} {dns} {gw}"));
        MacosConfigLog.Bypass(_logger, dns.ToString());
    }

    private void AddBypassNet(bool ipv6, IPNetwork net, IPAddress? gateway)
    {
        if (gateway is null)
        {
            MacosConfigLog.BypassSkipped(_logger, net.ToString());
            return;
        }

        var gw = GatewayString(gateway, ipv6);

        if (gw is null)
        {
            MacosConfigLog.BypassSkipped(_logger, net.ToString());
            return;
        }

        var family  = ipv6 ? "-inet6" : "-inet";
        var cidr    = $"{net.BaseAddress}/{net.PrefixLength}";

        if (!RunRoute(false, $"-n add {family} {cidr} {gw}"))
        {
            return;
        }

        _undo.Add(("route", $"-n delete {family} {cidr} {gw}"));
        MacosConfigLog.Bypass(_logger, cidr);
    }

    /// <summary>
    /// The uplink gateway, rendered for a routing argument — scope-suffixed for link-local.
    /// </summary>
    private string? GatewayString(IPAddress gateway, bool ipv6) =>
        ipv6 && gateway.IsIPv6LinkLocal ? $"{gateway}%{_uplink.Name}" : gateway.ToString();

    public void Dispose()
    {
        // Without a prior Apply there is nothing to undo, and a second Dispose also returns here
        // because the flag is cleared at the end.
        if (!_applied)
        {
            return;
        }

        // Undo in reverse order; a failed step is logged and cleanup continues.
        for (var i = _undo.Count - 1; i >= 0; i--)
        {
            // Newest first, so bypass and scoped-default routes are deleted before the /1 capture
            // halves that were added ahead of them.
            var (file, arguments) = _undo[i];

            var (exitCode, error) = ExecFile(file, arguments);

            if (exitCode != 0)
            {
                MacosConfigLog.CommandFailed(_logger, file + " " + arguments, exitCode, error.Trim());
            }
        }

        // Cleared even when some deletes failed; those are not retried.
        _undo.Clear();
        _applied = false;
    }

    private void RunIfconfig(bool critical, string arguments) => Run(critical, "ifconfig", arguments);

    private bool RunRoute(bool critical, string arguments) => Run(critical, "route", arguments);

    /// <summary>
    /// Returns false when a non-critical command exits non-zero; a critical one throws instead.
    /// </summary>
    private bool Run(bool critical, string file, string arguments)
    {
        var (exitCode, error) = ExecFile(file, arguments);

        if (exitCode == 0)
        {
            return true;
        }

        if (critical)
        {
            // The throw leaves Apply partway; whatever is already in the undo list is still
            // removed by Dispose.
            throw new InvalidOperationException($"`{file} {arguments}` failed (exit {exitCode}): {error.Trim()}");
        }

        MacosConfigLog.CommandFailed(_logger, file + " " + arguments, exitCode, error.Trim());
        return false;
    }

    /// <summary>
    /// Serves only the interface snapshot; any exception becomes a readable placeholder instead of
    /// propagating, and the exit code is not checked.
    /// </summary>
    private static string ExecFileStdout(string file, string arguments)
    {
        try
        {
            var psi = new ProcessStartInfo(file, arguments)
            {
                RedirectStandardOutput = true,
                RedirectStandardError  = true,
                UseShellExecute        = false,
            };

            using var proc   = Process.Start(psi)!;
            var       output = proc.StandardOutput.ReadToEnd();

            proc.WaitForExit(2000);

            return output.Trim();
        }
        catch (Exception ex)
        {
            return "<unavailable: " + ex.Message + ">";
        }
    }

    /// <summary>
    /// Runs one configuration command and returns its exit code and stderr. A command whose exit is
    /// not observed in time counts as failed only if it wrote to stderr, and every later wait is
    /// shortened.
    /// </summary>
    private (int ExitCode, string Error) ExecFile(string file, string arguments)
    {
        var sw = Stopwatch.StartNew();

        try
        {
            var psi = new ProcessStartInfo(file, arguments)
            {
                RedirectStandardOutput = true,
                RedirectStandardError  = true,
                UseShellExecute        = false,
            };

            using var proc = Process.Start(psi)!;

            // ReadToEnd returns only once the child closes the stream, so by the wait below both
            // pipes have been drained.
            var stderr = proc.StandardError.ReadToEnd();
            proc.StandardOutput.ReadToEnd();
            var exited = proc.WaitForExit(_exitWaitMs);

            if (!exited)
            {
                // A silent command is taken as done; one that printed an error is taken as failed.
                var failed = !string.IsNullOrWhiteSpace(stderr);

                MacosConfigLog.CommandTimeout(_logger, file + " " + arguments, sw.ElapsedMilliseconds, failed,
                    string.IsNullOrWhiteSpace(stderr) ? "<empty>" : stderr.Trim());

                _exitWaitMs = 250;

                // No exit seen with stderr "File exists" gives (127, "File exists"), which Run
                // treats as a failure; no exit seen with empty stderr gives (0, ""), which counts
                // as success.
                return (failed ? 127 : 0, stderr);
            }

            MacosConfigLog.CommandTiming(_logger, file + " " + arguments, proc.ExitCode, sw.ElapsedMilliseconds);

            return (proc.ExitCode, stderr);
        }
        catch (Exception ex)
        {
            // A start failure, such as a missing executable, or a read error is reported as exit
            // 127, with the exception message standing in for stderr.
            MacosConfigLog.CommandFailed(_logger, file + " " + arguments, 127, ex.Message);
            return (127, ex.Message);
        }
    }
}

internal static partial class MacosConfigLog
{
    /// <summary>
    /// The LoggerMessage attribute has the logging source generator supply these partial method
    /// bodies; event ids run from 300 to 309.
    /// </summary>
    [LoggerMessage(EventId = 300, Level = LogLevel.Debug, Message = "tun address {Address}")]
    public static partial void Address(ILogger logger, string address);

    [LoggerMessage(EventId = 301, Level = LogLevel.Debug, Message = "route `route {Route}`")]
    public static partial void Route(ILogger logger, string route);

    [LoggerMessage(EventId = 302, Level = LogLevel.Debug, Message = "bypass {Network}")]
    public static partial void Bypass(ILogger logger, string network);

    [LoggerMessage(EventId = 303, Level = LogLevel.Warning, Message = "`{Command}` failed (exit {Exit}): {Error}")]
    public static partial void CommandFailed(ILogger logger, string command, int exit, string error);

    [LoggerMessage(EventId = 304, Level = LogLevel.Warning,
        Message = "DNS/bypass {Network} skipped — no usable physical gateway for its family")]
    public static partial void BypassSkipped(ILogger logger, string network);

    [LoggerMessage(EventId = 305, Level = LogLevel.Debug, Message = "scoped default via {Interface} {Gateway} (loop-break)")]
    public static partial void ScopedDefault(ILogger logger, string @interface, string gateway);

    [LoggerMessage(EventId = 306, Level = LogLevel.Warning,
        Message =
            "{Family} loop-break scoped default skipped — no physical gateway; the proxy's upstream may be unreachable under the hijack")]
    public static partial void ScopedDefaultSkipped(ILogger logger, string family);

    /// <summary>
    /// The exit code and wall time of a command whose exit was observed, on success and failure alike.
    /// </summary>
    [LoggerMessage(EventId = 307, Level = LogLevel.Information, Message = "`{Command}` exit {Exit} in {Elapsed}ms")]
    public static partial void CommandTiming(ILogger logger, string command, int exit, long elapsed);

    /// <summary>
    /// Written by ExecFile whenever the wait expires, whether the command is then taken as failed
    /// or as done.
    /// </summary>
    [LoggerMessage(EventId = 308, Level = LogLevel.Warning,
        Message = "`{Command}` exit never observed after {Elapsed}ms; treating as failed={Failed}. stderr: {Error}")]
    public static partial void CommandTimeout(ILogger logger, string command, long elapsed, bool failed, string error);

    [LoggerMessage(EventId = 309, Level = LogLevel.Information, Message = "{Interface} after addressing: {Snapshot}")]
    public static partial void InterfaceSnapshot(ILogger logger, string @interface, string snapshot);
}
