/*
 * Each platform runner only builds its device options inside a lambda and hands it to
 * RunTunnelAsync, which does the shared work in order. That work is: create the device, start the
 * engine on the device's channel, apply the network configuration, write READY, then wait. A
 * failure before READY logs the exception, writes one ERROR line and returns 6 for device or
 * engine creation, or 7 for network configuration. On every path the finally block disposes the
 * engine, then the device.
 */
using System.Net;
using System.Runtime.Versioning;
using Draretix.Interop.Tun2socks.Cli;
using Draretix.Net.Tun2socks;
using Draretix.Net.Tun2socks.Platform;
using Draretix.Net.Tun2socks.Platform.Linux;
using Draretix.Net.Tun2socks.Platform.Macos;
using Draretix.Net.Tun2socks.Platform.Windows;
using Microsoft.Extensions.Logging;

/// <summary>
/// The platform runners: each builds its tunnel device, starts the engine on it, configures the
/// network, reports READY (or ERROR) and runs until "exit", the end of the pipe or the parent's
/// exit; disposing the device then restores the network.
/// </summary>
internal static partial class SidecarProgram
{
    /// <summary>The tunnel device or the engine could not be created.</summary>
    private const int ExitTunnelFailed = 6;

    /// <summary>The network configuration (addresses, routes, DNS) could not be applied.</summary>
    private const int ExitNetworkFailed = 7;

    [SupportedOSPlatform("windows10.0.19041.0")]
    private static Task<int> RunWindowsAsync(int parentPid, IPAddress socksIp, int socksPort, int mtu, bool hijackIpv6,
        TunnelConfig config, Func<TunnelFlowContext, FlowRoute>? routeSelector, StreamReader reader,
        SyncPipeWriter control)
    {
        // The options are built inside the lambda, which runs within RunTunnelAsync's first try.
        // An exception while parsing the bypass networks or in Create is therefore reported as
        // ExitTunnelFailed with ERROR on the pipe.
        return RunTunnelAsync(loggerFactory => WindowsTunnel.Create(new WindowsTunnelOptions
            {
                Mtu = mtu,
                HijackIpv6 = hijackIpv6,
                BypassV4 = ParseNetworks(config.BypassV4),
                BypassV6 = ParseNetworks(config.BypassV6),
                LoggerFactory = loggerFactory
            }),
            parentPid, socksIp, socksPort, mtu, config, routeSelector, reader, control);
    }

    [SupportedOSPlatform("linux")]
    private static Task<int> RunLinuxAsync(int parentPid, IPAddress socksIp, int socksPort, int mtu, bool hijackIpv6,
        TunnelConfig config, Func<TunnelFlowContext, FlowRoute>? routeSelector, StreamReader reader,
        SyncPipeWriter control)
    {
        // Resolving the parent's cgroup and uid also happens inside the lambda, so an exception
        // there is caught the same way as one from Create.
        return RunTunnelAsync(loggerFactory => LinuxTunnel.Create(new LinuxTunnelOptions
            {
                Mtu = mtu,
                HijackIpv6 = hijackIpv6,
                BypassV4 = ParseNetworks(config.BypassV4),
                BypassV6 = ParseNetworks(config.BypassV6),
                // The parent's own traffic (the proxy's upstream) must not loop back into the tunnel.
                LoopbreakCgroup = ResolveProcessCgroup(parentPid),
                LoopbreakUid = ResolveProcessUid(parentPid),
                LoggerFactory = loggerFactory
            }),
            parentPid, socksIp, socksPort, mtu, config, routeSelector, reader, control);
    }

    [SupportedOSPlatform("macos")]
    private static Task<int> RunMacosAsync(int parentPid, IPAddress socksIp, int socksPort, int mtu, bool hijackIpv6,
        TunnelConfig config, Func<TunnelFlowContext, FlowRoute>? routeSelector, StreamReader reader,
        SyncPipeWriter control)
    {
        return RunTunnelAsync(loggerFactory => MacosTunnel.Create(new MacosTunnelOptions
            {
                Mtu = mtu,
                HijackIpv6 = hijackIpv6,
                BypassV4 = ParseNetworks(config.BypassV4),
                BypassV6 = ParseNetworks(config.BypassV6),
                LoggerFactory = loggerFactory
            }),
            parentPid, socksIp, socksPort, mtu, config, routeSelector, reader, control);
    }

    private static async Task<int> RunTunnelAsync(Func<ILoggerFactory, ISystemTunnelDevice> createDevice,
        int parentPid, IPAddress socksIp, int socksPort, int mtu, TunnelConfig config,
        Func<TunnelFlowContext, FlowRoute>? routeSelector, StreamReader reader, SyncPipeWriter control)
    {
        // The using declaration is disposed after the finally below has run, so engine and device
        // disposal can still log.
        using var loggerFactory = CreateSidecarLoggerFactory();
        var logger = loggerFactory.CreateLogger("Draretix.Interop.Tun2socks.Cli");

        // These start null so the finally disposes only what was actually created; if createDevice
        // throws, both remain null.
        ISystemTunnelDevice? device = null;
        Tun2socks? engine = null;

        try
        {
            try
            {
                device = createDevice(loggerFactory);

                // The session sink is given the control writer, the same pipe that carries READY
                // and ERROR.
                engine = new Tun2socks(new Tun2socksOptions
                {
                    Channel = device.Channel,
                    Mtu = mtu,
                    Socks5EndPoint = new IPEndPoint(socksIp, socksPort),
                    MappedDns = device.MappedDns,
                    Protect = device.ProtectSocket,
                    UplinkDnsServers = device.Uplink.DnsServers,
                    RouteSelector = routeSelector,
                    UnsniffedPolicy = ResolveUnsniffedPolicy(config),
                    BlockedUdpPorts = ResolveBlockedUdpPorts(config),
                    HijackAllDnsPorts = config.HijackAllDnsPorts,
                    SessionSink = CreateProcessSink(control),
                    LoggerFactory = loggerFactory
                });

                // The engine is started before ConfigureNetworkAsync, so it is already running
                // when the network configuration is applied.
                engine.Start();
            }
            catch (Exception ex)
            {
                return await ReportFailureAsync(logger, control, ex, ExitTunnelFailed).ConfigureAwait(false);
            }

            try
            {
                // device is non-null here because the first try returns on any failure.
                await device.ConfigureNetworkAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                return await ReportFailureAsync(logger, control, ex, ExitNetworkFailed).ConfigureAwait(false);
            }

            // READY is written only after creation, engine start and network configuration have
            // all succeeded.
            await control.WriteLineAsync("READY").ConfigureAwait(false);

            // halt is passed only to the two watchers, so only they can end the wait below.
            using var halt = new CancellationTokenSource();
            var exitLine = CancelOnExitLine(reader, halt);
            var parentExit = CancelOnParentExit(parentPid, halt);

            try
            {
                // A delay with an infinite timeout completes only through cancellation, which is
                // caught as the normal stop.
                await Task.Delay(Timeout.Infinite, halt.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Asked to stop.
            }

            // The parent-exit watcher is awaited before the finally disposes the engine and the
            // device.
            await parentExit.ConfigureAwait(false);

            // 0 is returned only for a stop after READY; the failure paths return ExitTunnelFailed
            // or ExitNetworkFailed.
            return 0;
        }
        finally
        {
            // The engine goes first; the device last, as its disposal restores routes, rules and DNS.
            if (engine != null)
                await engine.DisposeAsync().ConfigureAwait(false);

            if (device != null)
                await device.DisposeAsync().ConfigureAwait(false);
        }
    }

    private static async Task<int> ReportFailureAsync(ILogger logger, SyncPipeWriter control, Exception ex,
        int exitCode)
    {
        logger.LogError(ex, "Tunnel start failed");

        // One line on the pipe, whatever the message holds.
        var message = ex.Message.ReplaceLineEndings(" ");
        // For example, a message "bad" + newline + "route" goes out as "ERROR bad route", keeping
        // the report to one pipe line.
        await control.WriteLineAsync("ERROR " + message).ConfigureAwait(false);

        // The exit code is returned unchanged so callers can return this result directly.
        return exitCode;
    }
}
