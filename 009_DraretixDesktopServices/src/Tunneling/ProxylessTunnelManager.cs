/*
 * Keeps one tunnel host running or stopped to match the configuration the caller asks for, and
 * pushes a state record (supported, active, error text, unsupported reason) to subscribers after
 * every change. All public operations run under one semaphore. The host, and the settings it was
 * started with, therefore change only one call at a time. A SyncAsync that asks for exactly the
 * running settings republishes "active" without restarting. Any other change stops the old host
 * before a new one starts, so a failed restart leaves no tunnel running. Starting and stopping
 * also turn the process resolver's origin tracking on and off, and origin reports from the host
 * are forwarded into it.
 */
using System.Net;
using System.Reactive.Subjects;
using Draretix.Desktop.Services.Models;
using Draretix.Interop.Tun2socks.Cli;
using Draretix.Interop.Tun2socks.Cli.Clients;
using Draretix.Net.Tun2socks.Platform.Windows;
using Draretix.Utils.ProcessTracking;
using Microsoft.Extensions.Logging;

namespace Draretix.Desktop.Services.Tunneling;

/// <summary>
/// Owns the proxyless tunnel lifecycle for <see cref="WorkspaceService"/>: starts
/// tun2socks once capture is active and the workspace opted in, tears it down on any other
/// transition, and publishes the resulting state for the desktop UI. The remote / local
/// network concerns of capture are unaffected — these two flags combine freely.
/// </summary>
public sealed class ProxylessTunnelManager :
    ObservableProvider<ProxylessTunnelState>,
    IAsyncDisposable
{
    private readonly ILogger<ProxylessTunnelManager> _logger;
    private readonly TunnelProcessInfoResolver _processInfoResolver;
    /// <summary>
    /// Allows one holder at a time; SyncAsync, ReportUnavailable and StopAsync take it, and
    /// StopInternalAsync relies on its caller already holding it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly BehaviorSubject<ProxylessTunnelState> _state =
        new(new ProxylessTunnelState(TunnelSupported, false, null, UnsupportedReason()));

    private TunnelHost? _host;
    /// <summary>
    /// These fields hold the settings the current host was started with. SyncAsync compares against
    /// them to detect a no-op, and StopInternalAsync resets them when it disposes the host.
    /// </summary>
    private IPEndPoint? _currentEndpoint;
    private int _currentMtu;
    private bool _currentHijackIpv6;
    private IReadOnlyList<string> _currentBypassV4 = Array.Empty<string>();
    private IReadOnlyList<string> _currentBypassV6 = Array.Empty<string>();
    private IReadOnlyList<string> _currentProcessAllowlist = Array.Empty<string>();
    private TunnelTrafficOptions _currentTraffic = new();

    public ProxylessTunnelManager(
        ILogger<ProxylessTunnelManager> logger,
        TunnelProcessInfoResolver processInfoResolver)
    {
        _logger = logger;
        _processInfoResolver = processInfoResolver;
    }

    protected override BehaviorSubject<ProxylessTunnelState> Subject => _state;

    /// <summary>True while the tunnel is up and the captured-traffic interface is active.</summary>
    public bool Active => _host?.Running == true;

    /// <summary>
    /// Support and the unsupported reason are worked out again on every publish, not cached.
    /// </summary>
    private void Publish(bool active, string? error)
    {
        _state.OnNext(new ProxylessTunnelState(TunnelSupported, active, error, UnsupportedReason()));
    }

    /// <summary>True when some backend can create the tunnel interface on this machine.</summary>
    private static bool TunnelSupported =>
        Draretix.Net.Tun2socks.Platform.Windows.WindowsTunnel.IsSupported ||
        Draretix.Net.Tun2socks.Platform.Linux.LinuxTunnel.IsSupported ||
        Draretix.Net.Tun2socks.Platform.Macos.MacosTunnel.IsSupported;

    /// <summary>
    /// Null whenever any backend is supported; otherwise the message is picked by the current
    /// operating system, with a generic one for anything other than Windows or Linux.
    /// </summary>
    private static string? UnsupportedReason()
    {
        if (TunnelSupported)
            return null;

        if (OperatingSystem.IsWindows())
            return "Transparent capture requires Windows 10 version 2004 (build 19041) or later.";

        if (OperatingSystem.IsLinux())
            return "Transparent capture requires /dev/net/tun (load the 'tun' kernel module).";

        return "Transparent capture is not available on this operating system.";
    }

    /// <summary>
    /// Brings the tunnel into the requested state. Idempotent — a no-op when the desired
    /// configuration matches the running one. Returns false when enabled but the tunnel
    /// could not be started (missing dependency / not admin); the caller surfaces the
    /// reason via <paramref name="log"/>.
    /// </summary>
    public async Task<bool> SyncAsync(
        bool enabled,
        IPEndPoint? socks5Endpoint,
        int mtu = 1500,
        bool hijackIpv6 = true,
        IReadOnlyList<string>? bypassV4 = null,
        IReadOnlyList<string>? bypassV6 = null,
        IReadOnlyList<string>? processAllowlist = null,
        Draretix.Interop.Tun2socks.Cli.TunnelTrafficOptions? traffic = null,
        Action<string>? log = null)
    {
        await _gate.WaitAsync().ConfigureAwait(false);

        try
        {
            // Turning capture off, or having no endpoint, counts as success: the tunnel is stopped
            // and an inactive state with no error is published.
            if (!enabled || socks5Endpoint is null)
            {
                await StopInternalAsync().ConfigureAwait(false);
                Publish(false, null);
                return true;
            }

            // The lists are compared in order and case-sensitively, with null treated as empty,
            // and a null traffic value is compared as a default TunnelTrafficOptions. So
            // reordering the bypass list, for example, causes a full restart.
            if (_host is { Running: true } &&
                Equals(_currentEndpoint, socks5Endpoint) &&
                _currentMtu == mtu &&
                _currentHijackIpv6 == hijackIpv6 &&
                SequenceEqual(_currentBypassV4, bypassV4) &&
                SequenceEqual(_currentBypassV6, bypassV6) &&
                SequenceEqual(_currentProcessAllowlist, processAllowlist) &&
                Equals(_currentTraffic, traffic ?? new Draretix.Interop.Tun2socks.Cli.TunnelTrafficOptions()))
            {
                Publish(true, null);
                return true;
            }

            // The old host is always torn down before a new one is attempted, and origin tracking
            // is switched off here until a start succeeds.
            await StopInternalAsync().ConfigureAwait(false);

            var host = new TunnelHost();
            var diagnostics = new List<string>();

            // Each diagnostic line is kept for DescribeFailure, passed to the caller's log
            // callback and logged as a warning. The second callback records each connection's
            // origin against its upstream port in the process resolver.
            var ok = await host.StartAsync(
                socks5Endpoint,
                mtu,
                hijackIpv6,
                bypassV4,
                bypassV6,
                processAllowlist,
                traffic,
                line =>
                {
                    diagnostics.Add(line);
                    log?.Invoke(line);
                    _logger.LogWarning("[proxyless-tunnel] {Detail}", line);
                },
                (upstreamPort, origin) => _processInfoResolver.SetOrigin(upstreamPort, origin)).ConfigureAwait(false);

            // On failure the new host is disposed and never stored, so _host stays null after the
            // earlier stop, and the published error comes from the collected diagnostics.
            if (!ok)
            {
                await host.DisposeAsync().ConfigureAwait(false);
                var failure = DescribeFailure(diagnostics);
                _logger.LogWarning("Proxyless tunnel failed to start: {Error}", failure);
                Publish(false, failure);
                return false;
            }

            // The settings are recorded only after a successful start. The lists are copied with
            // ToArray, so a caller that later changes its own lists does not affect the next no-op
            // check.
            _host = host;
            // From here on, process lookups wait for the origin endpoints the host reports rather
            // than resolving the connection source directly.
            _processInfoResolver.SetTunnelActive(true);
            _currentEndpoint = socks5Endpoint;
            _currentMtu = mtu;
            _currentHijackIpv6 = hijackIpv6;
            _currentBypassV4 = bypassV4?.ToArray() ?? Array.Empty<string>();
            _currentBypassV6 = bypassV6?.ToArray() ?? Array.Empty<string>();
            _currentProcessAllowlist = processAllowlist?.ToArray() ?? Array.Empty<string>();
            _currentTraffic = traffic ?? new Draretix.Interop.Tun2socks.Cli.TunnelTrafficOptions();
            _logger.LogInformation(
                "Proxyless tunnel started against {Endpoint} (IPv6 hijack: {HijackIpv6}, bypass: {V4Count} v4 / {V6Count} v6, process allowlist: {AllowCount})",
                socks5Endpoint, hijackIpv6, _currentBypassV4.Count, _currentBypassV6.Count,
                _currentProcessAllowlist.Count);
            Publish(true, null);
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Marks the tunnel as unavailable without reconciling (used when the capture layer
    /// fails before the tunnel could be attempted).
    /// </summary>
    public async Task ReportUnavailable(string error)
    {
        // Unlike SyncAsync, this always leaves the tunnel stopped and publishes the given error
        // text.
        await _gate.WaitAsync().ConfigureAwait(false);

        try
        {
            await StopInternalAsync().ConfigureAwait(false);
            _logger.LogWarning("Proxyless tunnel unavailable: {Error}", error);
            Publish(false, error);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Maps the helper's diagnostic trail to a single readable line, taken from the most
    /// recent line that names a failure (e.g. a declined elevation prompt, an exited
    /// privileged helper, or an ERROR entry).
    /// </summary>
    private static string DescribeFailure(IReadOnlyList<string> diagnostics)
    {
        // A declined UAC prompt surfaces as Win32 error 1223, whichever phrasing/locale the
        // forwarded message uses; the launcher's own exit-code line carries the real cause
        // when the helper died before it could report one.
        for (var i = diagnostics.Count - 1; i >= 0; i--)
        {
            // Lines are scanned from newest to oldest, and the first line that matches any rule
            // decides the message. Within a line, cancellation is checked first, then the
            // helper-exit marker, then an "ERROR " entry. Any line containing the digits 1223
            // counts as a cancellation.
            var line = diagnostics[i];
            if (line.Contains("1223") || line.Contains("ERROR_CANCELLED", StringComparison.OrdinalIgnoreCase)
                                      || line.Contains("canceled by the user", StringComparison.OrdinalIgnoreCase))
            {
                return "Full-system capture needs administrator rights — the elevation prompt was declined.";
            }

            if (line.Contains("PRIVILEGED_HELPER_EXITED", StringComparison.Ordinal))
            {
                return "Full-system capture could not obtain administrator rights — the " +
                       "privileged helper exited before the tunnel started (it may have been " +
                       "declined, or an elevation helper such as sudo/pkexec/askpass failed). " +
                       "See the logs for the exit code.";
            }

            // The match is case-sensitive and needs the trailing space. For "helper: ERROR  tun
            // open failed" the result is "Full-system capture failed to start: tun open failed".
            var errorIndex = line.IndexOf("ERROR ", StringComparison.Ordinal);

            if (errorIndex >= 0)
                return "Full-system capture failed to start: " + line[(errorIndex + "ERROR ".Length)..].Trim();
        }

        // If no line matched any rule, the newest line is quoted as is; an empty trail gives a
        // fixed message.
        return diagnostics.Count > 0
            ? "Full-system capture failed to start: " + diagnostics[^1]
            : "Full-system capture failed to start (no diagnostics were captured).";
    }

    public async Task StopAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);

        try
        {
            await StopInternalAsync().ConfigureAwait(false);
            Publish(false, null);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Origin tracking is switched off, and its mappings cleared, even when no host exists. The
    /// recorded settings only need resetting when a host was running, because otherwise they are
    /// already at their defaults.
    /// </summary>
    private async Task StopInternalAsync()
    {
        _processInfoResolver.SetTunnelActive(false);

        if (_host is not null)
        {
            await _host.DisposeAsync().ConfigureAwait(false);
            _host = null;
            _currentEndpoint = null;
            _currentMtu = 0;
            _currentHijackIpv6 = false;
            _currentBypassV4 = Array.Empty<string>();
            _currentBypassV6 = Array.Empty<string>();
            _currentProcessAllowlist = Array.Empty<string>();
            _currentTraffic = new Draretix.Interop.Tun2socks.Cli.TunnelTrafficOptions();
        }
    }

    /// <summary>
    /// Null on the desired side counts as an empty list. Matching is by position and ordinal, so
    /// ["a","b"] against ["b","a"] is false and "A" against "a" is false.
    /// </summary>
    private static bool SequenceEqual(IReadOnlyList<string> current, IReadOnlyList<string>? desired)
    {
        desired ??= Array.Empty<string>();

        if (current.Count != desired.Count)
            return false;

        for (var i = 0; i < current.Count; i++)
        {
            if (!string.Equals(current[i], desired[i], StringComparison.Ordinal))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Stops through the gate first, then disposes the subject and the semaphore, so any manager
    /// call made after this fails on the disposed semaphore.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
        _state.Dispose();
        _gate.Dispose();
    }
}
