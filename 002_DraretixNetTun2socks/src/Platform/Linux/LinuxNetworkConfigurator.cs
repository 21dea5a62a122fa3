/*
 * Prepares a Linux host to route traffic through a TUN device and takes that setup down again. It
 * does so by running the `ip` and `nft` command-line tools as child processes. Apply purges
 * leftover rules and the nftables table, brings the link up and addresses it, and puts default
 * routes in a dedicated table. It then adds policy rules at preferences 90 to 120, split-tunnel
 * routes and a resolv.conf override. Each added route and rule queues its matching delete in a
 * shared list, which Dispose replays newest first. LinuxConfigLog holds the source-generated log
 * messages used throughout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using Microsoft.Extensions.Logging;

namespace Draretix.Net.Tun2socks.Platform.Linux;

/// <summary>
/// Plumbs a Linux host so egress packets enter the draretix TUN through policy routing.
/// It owns the interface address, the kernel table steering default traffic into the TUN,
/// the rule layer selecting that table, and an nftables cgroupv2 fwmark that keeps the
/// proxy's own upstream traffic off the rule layer. Every mutation is undone on
/// <see cref="Dispose"/>; stale draretix state from a crashed run is purged on
/// <see cref="Apply"/>. All <c>ip</c> / <c>nft</c> invocations go through
/// <see cref="Process"/>.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
internal sealed class LinuxNetworkConfigurator : IDisposable
{
    /// <summary>
    /// Name of the nftables table built in the cgroup mark script; the purge and Dispose paths
    /// delete the same table by its literal name.
    /// </summary>
    private const string NftTable = "inet draretix";
    /// <summary>
    /// Mark that the nft rule stamps on the proxy's packets and that the preference-100 fwmark rule
    /// matches.
    /// </summary>
    private const string LoopbreakMark = "0x1f10";

    private readonly LinuxNetworkPlan _plan;
    private readonly PhysicalUplink _uplink;
    private readonly ILogger _logger;
    /// <summary>
    /// Delete commands in the order their adds ran; Dispose walks the list from the end.
    /// </summary>
    private readonly List<string> _undo = new();
    /// <summary>
    /// Stays null when IPv4 is not hijacked or when resolv.conf could not be written.
    /// </summary>
    private ResolvConfGuard? _resolv;
    /// <summary>
    /// Lets Dispose tell whether there is anything to tear down.
    /// </summary>
    private bool _applied;

    /// <summary>
    /// Marks per thread whether capability preparation has run, because Linux capability sets
    /// belong to the calling thread.
    /// </summary>
    [ThreadStatic]
    private static bool _childCapsPrepared;

    public LinuxNetworkConfigurator(LinuxNetworkPlan plan, PhysicalUplink uplink, ILogger logger)
    {
        _plan = plan;
        _uplink = uplink;
        _logger = logger;
    }

    public void Apply()
    {
        // Set before the first command, so Dispose still undoes whatever was queued if a critical
        // step throws partway.
        _applied = true;
        var iface = _plan.InterfaceName;
        // Invariant culture keeps the table id in plain ASCII digits for the `ip` command line.
        var table = _plan.RouteTable.ToString(CultureInfo.InvariantCulture);

        // Clears rules at the preferences used below, so re-adding them does not stack on copies
        // left by an earlier run.
        PurgeStaleState();

        // Bringing the link up is critical and throws on failure; the MTU change only logs a
        // warning.
        Run(critical: true, $"link set dev {iface} up");
        Run(critical: false, $"link set dev {iface} mtu {_plan.Mtu}");

        AddAddress(ipv6: false, _plan.TunAddressV4, _plan.TunPrefixV4);
        if (_plan.HijackIpv6 && _plan.TunAddressV6 is { } v6)
            AddAddress(ipv6: true, v6, _plan.TunPrefixV6);

        // The default route lives in a dedicated table pointing at the TUN; the rules
        // applied below steer traffic into that table.
        var hijacking4 = _plan.HijackIpv4;
        // IPv6 counts as hijacked only if the flag is set and an IPv6 TUN address exists, so the
        // flag alone adds no IPv6 routes or rules.
        var hijacking6 = _plan.HijackIpv6 && _plan.TunAddressV6 is not null;

        if (hijacking4)
        {
            AddRoute($"route replace default dev {iface} table {table}",
                $"route del default dev {iface} table {table}");
        }

        if (hijacking6)
        {
            AddRoute($"-6 route replace default dev {iface} table {table}",
                $"-6 route del default dev {iface} table {table}");
        }

        // Traffic sourced from the physical interface's own address keeps using the
        // main table.
        ApplySourceBypass(ipv6: false, hijack: hijacking4);
        ApplySourceBypass(ipv6: true, hijack: hijacking6);

        // The loop-break is set up only when at least one family is hijacked, and the chosen mode
        // is shared by both families' rules.
        var mode = (hijacking4 || hijacking6) ? ApplyLoopbreak() : LoopbreakMode.None;

        ApplyRules(ipv6: false, table, hijacking4, mode);
        ApplyRules(ipv6: true, table, hijacking6, mode);

        // Split-tunnel bypasses are pinned to the physical uplink's gateway.
        foreach (var net in _plan.BypassV4) AddBypass(ipv6: false, net, _uplink.GatewayV4);
        // A family whose uplink has no gateway gets a warning for each of its networks instead of
        // a route.
        foreach (var net in _plan.BypassV6) AddBypass(ipv6: true, net, _uplink.GatewayV6);

        // The DNS override depends only on IPv4 hijacking and points at the IPv4 listener.
        if (hijacking4)
            _resolv = ResolvConfGuard.TryApply(_plan.DnsListenV4, _logger);
    }

    /// <summary>
    /// Tries the cgroup mark first, then the uid rule, then neither. For example, if a cgroup is
    /// set but nft fails and the uid is 1000, the result is Uid and the log says "uid (cgroup mark
    /// unavailable)".
    /// </summary>
    private LoopbreakMode ApplyLoopbreak()
    {
        var cgroup = _plan.LoopbreakCgroup;

        if (!string.IsNullOrEmpty(cgroup) && TryApplyCgroupMark(cgroup))
        {
            LinuxConfigLog.Loopbreak(_logger, "fwmark/cgroup");
            return LoopbreakMode.Fwmark;
        }

        if (_plan.LoopbreakUid is { } uid)
        {
            LinuxConfigLog.Loopbreak(_logger, string.IsNullOrEmpty(cgroup) ? "uid" : "uid (cgroup mark unavailable)");
            return LoopbreakMode.Uid;
        }

        LinuxConfigLog.LoopbreakSkipped(_logger);
        return LoopbreakMode.None;
    }

    /// <summary>
    /// nftables cgroupv2 mark: every egress socket of the proxy's cgroup is stamped on the
    /// <c>output</c> hook so it matches the fwmark rule that sends it to the main table.
    /// </summary>
    private bool TryApplyCgroupMark(string cgroupPath)
    {
        // Makes the path relative to the cgroup root, so "/system.slice/p.service" becomes
        // "system.slice/p.service"; a blank or root-only path yields false.
        var relative = cgroupPath.Trim().TrimStart('/');
        if (relative.Length == 0)
            return false;

        // Quotes, backslashes and line breaks would break the quoted nft string or split the
        // script into extra commands.
        if (relative.IndexOfAny(new[] { '"', '\\', '\n', '\r' }) >= 0)
        {
            LinuxConfigLog.NftMarkFailed(_logger, "invalid cgroup path");
            return false;
        }

        // The cgroupv2 level is the number of path components, so "system.slice/p.service" gives
        // level 2.
        var level = relative.Split('/', StringSplitOptions.RemoveEmptyEntries).Length;

        // Adding then flushing the table makes a rerun replace the old contents. A route-type
        // chain on the output hook lets the kernel re-route packets after their mark changes.
        var script =
            $"add table {NftTable}\n" +
            $"flush table {NftTable}\n" +
            $"add chain {NftTable} output {{ type route hook output priority mangle; policy accept; }}\n" +
            $"add rule {NftTable} output socket cgroupv2 level {level} \"{relative}\" meta mark set {LoopbreakMark}\n";

        // A non-zero exit returns false, so the caller falls back to the uid rule or to none.
        var (exit, error) = RunNft(script);
        if (exit != 0)
        {
            LinuxConfigLog.NftMarkFailed(_logger, error.Trim());
            return false;
        }

        return true;
    }

    /// <summary>
    /// The preference-90 rule runs before every other rule added here, so packets from the uplink's
    /// own address always take the main table.
    /// </summary>
    private void ApplySourceBypass(bool ipv6, bool hijack)
    {
        if (!hijack)
            return;

        var source = ipv6 ? _uplink.SourceV6 : _uplink.SourceV4;
        // An uplink without an address for this family gets no source rule.
        if (source is null)
            return;

        var prefix = ipv6 ? "-6 " : string.Empty;
        AddRule($"{prefix}rule add from {source} lookup main pref 90",
            $"{prefix}rule del from {source} lookup main pref 90");
    }

    /// <summary>
    /// Loop-break rule at preference 100, the main table without its default route at 110,
    /// then the TUN table at 120.
    /// </summary>
    private void ApplyRules(bool ipv6, string table, bool hijack, LoopbreakMode mode)
    {
        // A family that is not hijacked gets no rules at all.
        if (!hijack)
            return;

        var prefix = ipv6 ? "-6 " : string.Empty;

        // Mode None adds no preference-100 rule, leaving only 110 and 120.
        switch (mode)
        {
            case LoopbreakMode.Fwmark:
                AddRule($"{prefix}rule add fwmark {LoopbreakMark} table main pref 100",
                    $"{prefix}rule del fwmark {LoopbreakMark} table main pref 100");
                break;
            // The uid is written as a one-uid range, for example 1000-1000.
            case LoopbreakMode.Uid when _plan.LoopbreakUid is { } uid:
                AddRule($"{prefix}rule add uidrange {uid}-{uid} table main pref 100",
                    $"{prefix}rule del uidrange {uid}-{uid} table main pref 100");
                break;
        }

        // suppress_prefixlength 0 drops main-table matches with prefix length 0, so specific main
        // routes still win while default-bound traffic falls through to the TUN table at 120.
        AddRule($"{prefix}rule add table main suppress_prefixlength 0 pref 110",
            $"{prefix}rule del table main suppress_prefixlength 0 pref 110");
        AddRule($"{prefix}rule add table {table} pref 120",
            $"{prefix}rule del table {table} pref 120");
    }

    private void AddAddress(bool ipv6, IPAddress address, byte prefix)
    {
        var prefixArg = ipv6 ? "-6 " : string.Empty;
        // Addresses are not queued for undo.
        Run(critical: true, $"{prefixArg}addr add {address}/{prefix} dev {_plan.InterfaceName}");
        LinuxConfigLog.Address(_logger, address.ToString(), prefix);
    }

    private void AddRoute(string addArgs, string delArgs)
    {
        Run(critical: true, addArgs);
        // The delete is queued only after the add succeeded, since a critical failure throws
        // before this line.
        _undo.Add(delArgs);
        LinuxConfigLog.Route(_logger, addArgs);
    }

    private void AddRule(string addArgs, string delArgs)
    {
        Run(critical: true, addArgs);
        _undo.Add(delArgs);
        LinuxConfigLog.Rule(_logger, addArgs);
    }

    private void AddBypass(bool ipv6, IPNetwork net, IPAddress? gateway)
    {
        if (gateway is null)
        {
            LinuxConfigLog.BypassSkipped(_logger, net.ToString());
            return;
        }

        var prefixArg = ipv6 ? "-6 " : string.Empty;
        var target = $"{net.BaseAddress}/{net.PrefixLength}";

        // Failure is only logged, but the delete is queued either way; a failing delete in Dispose
        // is likewise only logged.
        Run(critical: false, $"{prefixArg}route replace {target} via {gateway} dev {_uplink.Name}");
        _undo.Add($"{prefixArg}route del {target} via {gateway} dev {_uplink.Name}");
        LinuxConfigLog.Bypass(_logger, target);
    }

    /// <summary>
    /// A crashed previous run can leave rules and the nftables table behind because
    /// <see cref="Dispose"/> never ran. The nftables table is dropped and the rule
    /// preferences used here are deleted for both families regardless of this run's plan.
    /// </summary>
    private void PurgeStaleState()
    {
        // The exit code is ignored, so a missing table is harmless.
        RunNft("delete table inet draretix\n");

        // Each preference is deleted repeatedly per family until `ip` fails, meaning none are
        // left, with at most eight deletes to bound the loop.
        foreach (var pref in new[] { 90, 100, 110, 120 })
        {
            for (var i = 0; i < 8 && Exec($"rule del pref {pref}").exit == 0; i++)
                ;

            for (var i = 0; i < 8 && Exec($"-6 rule del pref {pref}").exit == 0; i++)
                ;
        }
    }

    /// <summary>
    /// Critical commands throw with the stderr text; non-critical ones log a warning and continue.
    /// </summary>
    private void Run(bool critical, string arguments)
    {
        var (exit, error) = Exec(arguments);

        if (exit != 0)
        {
            if (critical)
                throw new InvalidOperationException($"`ip {arguments}` failed (exit {exit}): {error.Trim()}");

            LinuxConfigLog.CommandFailed(_logger, arguments, exit, error.Trim());
        }
    }

    public void Dispose()
    {
        // Returns early if Apply never ran or teardown already happened, so repeated calls do
        // nothing.
        if (!_applied)
            return;

        // DNS is restored before routes and rules are removed.
        _resolv?.Restore();

        // Newest first, so the later rules come off before the earlier ones.
        for (var i = _undo.Count - 1; i >= 0; i--)
        {
            var (exit, error) = Exec(_undo[i]);
            if (exit != 0)
                LinuxConfigLog.CommandFailed(_logger, _undo[i], exit, error.Trim());
        }

        _undo.Clear();
        // The nftables table is dropped whichever loop-break mode was used.
        RunNft("delete table inet draretix\n");
        _applied = false;
    }

    private static (int exit, string error) Exec(string arguments) => ExecFile("ip", arguments);

    /// <summary>
    /// `-f -` makes nft read the script from standard input.
    /// </summary>
    private static (int exit, string error) RunNft(string script) => ExecFile("nft", "-f -", stdin: script);

    /// <summary>
    /// When not running as root, raises CAP_NET_ADMIN and CAP_NET_RAW into the ambient set
    /// once per thread so the spawned <c>ip</c> / <c>nft</c> processes keep them.
    /// </summary>
    private static void PrepareChildCapabilities()
    {
        // Guarded per thread, so later calls on the same thread return at once.
        if (_childCapsPrepared)
            return;

        _childCapsPrepared = true;

        // Root already holds the capabilities, so only a non-zero effective uid raises them.
        if (LinuxNative.Geteuid() != 0)
            LinuxNative.TryMakeCapabilitiesAmbient(LinuxNative.CAP_NET_ADMIN, LinuxNative.CAP_NET_RAW);
    }

    private static (int exit, string error) ExecFile(string file, string arguments, string? stdin = null)
    {
        try
        {
            PrepareChildCapabilities();

            var startInfo = new ProcessStartInfo(file, arguments)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = stdin is not null,
                UseShellExecute = false
            };

            // If the process cannot start, the exception is caught below.
            using var process = Process.Start(startInfo)!;

            if (stdin is not null)
            {
                process.StandardInput.Write(stdin);
                process.StandardInput.Close();
            }

            // Standard error is read to the end before standard output, then the process gets up
            // to five seconds to exit.
            var error = process.StandardError.ReadToEnd();
            process.StandardOutput.ReadToEnd();
            process.WaitForExit(5000);
            return (process.ExitCode, error);
        }
        catch (Exception ex)
        {
            // Any exception, such as a missing binary, becomes exit code 127 with the message as
            // error text, which Run treats as an ordinary failure.
            return (127, ex.Message);
        }
    }

    private enum LoopbreakMode
    {
        None,
        Fwmark,
        Uid
    }

    /// <summary>
    /// Points <c>/etc/resolv.conf</c> at the TUN DNS listener and, on <see cref="Restore"/>,
    /// writes back the original content or removes the file if there was none.
    /// </summary>
    private sealed class ResolvConfGuard
    {
        private const string Path = "/etc/resolv.conf";
        /// <summary>
        /// Null when the file did not exist.
        /// </summary>
        private readonly byte[]? _original;
        private readonly bool _existed;

        private ResolvConfGuard(byte[]? original, bool existed)
        {
            _original = original;
            _existed = existed;
        }

        public static ResolvConfGuard? TryApply(IPAddress nameserver, ILogger logger)
        {
            try
            {
                // The original bytes are read before the file is overwritten, so Restore can write
                // them back.
                var existed = File.Exists(Path);
                var original = existed ? File.ReadAllBytes(Path) : null;
                File.WriteAllText(Path, $"# Draretix full-system capture\nnameserver {nameserver}\n");
                LinuxConfigLog.Dns(logger, nameserver.ToString());
                return new ResolvConfGuard(original, existed);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                LinuxConfigLog.ResolvSkipped(logger, ex.Message);
                return null;
            }
        }

        public void Restore()
        {
            try
            {
                // If the file existed it is written back; if it did not exist it is deleted.
                if (_existed && _original is not null)
                    File.WriteAllBytes(Path, _original);
                else if (!_existed)
                    File.Delete(Path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Best effort.
            }
        }
    }
}

/// <summary>EventIds 200–210.</summary>
internal static partial class LinuxConfigLog
{
    /// <summary>
    /// The LoggerMessage attribute has the logging source generator supply the bodies of these
    /// partial methods.
    /// </summary>
    [LoggerMessage(EventId = 200, Level = LogLevel.Debug, Message = "tun address {Address}/{Prefix}")]
    public static partial void Address(ILogger logger, string address, byte prefix);

    [LoggerMessage(EventId = 201, Level = LogLevel.Debug, Message = "route `ip {Route}`")]
    public static partial void Route(ILogger logger, string route);

    [LoggerMessage(EventId = 202, Level = LogLevel.Debug, Message = "rule `ip {Rule}`")]
    public static partial void Rule(ILogger logger, string rule);

    [LoggerMessage(EventId = 203, Level = LogLevel.Debug, Message = "bypass {Network}")]
    public static partial void Bypass(ILogger logger, string network);

    [LoggerMessage(EventId = 204, Level = LogLevel.Debug, Message = "tun dns {Server}")]
    public static partial void Dns(ILogger logger, string server);

    [LoggerMessage(EventId = 205, Level = LogLevel.Warning, Message = "`ip {Arguments}` failed (exit {Exit}): {Error}")]
    public static partial void CommandFailed(ILogger logger, string arguments, int exit, string error);

    [LoggerMessage(EventId = 206, Level = LogLevel.Warning,
        Message =
            "loop-break skipped (no cgroup or uid) — the proxy's upstream may re-enter the tunnel")]
    public static partial void LoopbreakSkipped(ILogger logger);

    [LoggerMessage(EventId = 207, Level = LogLevel.Warning,
        Message = "split-tunnel bypass {Network} skipped — no physical gateway for its family")]
    public static partial void BypassSkipped(ILogger logger, string network);

    [LoggerMessage(EventId = 208, Level = LogLevel.Warning,
        Message = "resolv.conf not updated ({Reason}) — captured apps may bypass fake-IP DNS")]
    public static partial void ResolvSkipped(ILogger logger, string reason);

    [LoggerMessage(EventId = 209, Level = LogLevel.Debug, Message = "loop-break via {Mode}")]
    public static partial void Loopbreak(ILogger logger, string mode);

    [LoggerMessage(EventId = 210, Level = LogLevel.Warning,
        Message = "cgroup mark setup failed ({Error}) — falling back to the uid loop-break")]
    public static partial void NftMarkFailed(ILogger logger, string error);
}
