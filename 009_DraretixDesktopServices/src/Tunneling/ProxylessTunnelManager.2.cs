/*
 * Keeps at most one TunnelHost running and publishes its state through a BehaviorSubject for
 * observers. SyncAsync compares the requested endpoint, IPv6 flag, bypass lists, process allowlist
 * and traffic options with the copies stored after the last successful start. If they match and
 * the host is running, it only republishes; otherwise it stops the old host and starts a new one.
 * StopAsync, ReportUnavailable and disposal all go through StopInternalAsync, which also tells the
 * process-info resolver the tunnel is off. A single-slot semaphore serialises the public calls, so
 * _host and the stored settings change together.
 */
using System.Net;
using System.Reactive.Subjects;
using Draretix.Clients;
using Draretix.Desktop.Services.Models;
using Draretix.Interop.Tun2socks.Cli;
using Draretix.Interop.Tun2socks.Cli.Clients;
using Draretix.Net.Tun2socks.Platform.Linux;
using Draretix.Net.Tun2socks.Platform.Macos;
using Draretix.Net.Tun2socks.Platform.Windows;
using Microsoft.Extensions.Logging;

namespace Draretix.Desktop.Services.Tunneling;

/// <summary>
/// Starts, restarts and stops the capture tunnel so that, while capture is enabled,
/// TCP flows are forwarded to the given SOCKS5 endpoint.
/// </summary>
public sealed class ProxylessTunnelManager : ObservableProvider<ProxylessTunnelState>, IAsyncDisposable
{
    private readonly ILogger<ProxylessTunnelManager> _logger;
    private readonly TunnelProcessInfoResolver _processInfoResolver;
    /// <summary>
    /// Every public method that touches _host holds this gate, and the private helpers assume it is
    /// already held.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// The initial state is inactive with no error, carrying the support flag and reason computed
    /// when the field is initialised.
    /// </summary>
    private readonly BehaviorSubject<ProxylessTunnelState> _state = new(new ProxylessTunnelState(TunnelSupported, false, null, UnsupportedReason()));

    /// <summary>
    /// Set only after a successful StartAsync and cleared by StopInternalAsync.
    /// </summary>
    private TunnelHost? _host;
    private IPEndPoint? _currentEndpoint;
    private bool _currentHijackIpv6;
    /// <summary>
    /// The stored lists are ToArray copies, so later changes to a caller's list cannot change the
    /// next comparison.
    /// </summary>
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

    /// <summary>
    /// Reads the host's Running flag directly rather than the last published state.
    /// </summary>
    public bool Active => _host is { Running: true };

    private void Publish(bool active, string? error)
    {
        _state.OnNext(new ProxylessTunnelState(TunnelSupported, active, error, UnsupportedReason()));
    }

    /// <summary>
    /// True if any platform tunnel reports support, and UnsupportedReason uses it to choose between
    /// null and an OS-specific message.
    /// </summary>
    private static bool TunnelSupported =>
        WindowsTunnel.IsSupported || LinuxTunnel.IsSupported || MacosTunnel.IsSupported;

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

    /// <param name="log">
    /// Optional line-by-line output of the tunnel's diagnostics.
    /// </param>
    /// <param name="osxAcquireElevation">
    /// macOS only: invoked to obtain administrator rights for tunnel setup; returns whether
    /// the user approved it.
    /// </param>
    /// <returns>False when the tunnel could not be started, for example without administrator rights.</returns>
    public async Task<bool> SyncAsync(
        bool enabled,
        IPEndPoint? socks5Endpoint,
        int mtu = 1500,
        bool hijackIpv6 = true,
        IReadOnlyList<string>? bypassV4 = null,
        IReadOnlyList<string>? bypassV6 = null,
        IReadOnlyList<string>? processAllowlist = null,
        TunnelTrafficOptions? traffic = null,
        Action<string>? log = null,
        Func<string, Task<bool>>? osxAcquireElevation = null)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Disabling capture or passing no endpoint is treated as a successful stop and returns
            // true.
            if (!enabled || socks5Endpoint == null)
            {
                await StopInternalAsync().ConfigureAwait(false);
                Publish(false, null);
                return true;
            }

            // The running host is reused when these settings equal the stored ones. A null traffic
            // argument compares as default options, and null lists compare as empty through
            // SequenceEqual.
            if (_host != null
                && _host.Running
                && Equals(_currentEndpoint, socks5Endpoint)
                && _currentHijackIpv6 == hijackIpv6
                && SequenceEqual(_currentBypassV4, bypassV4)
                && SequenceEqual(_currentBypassV6, bypassV6)
                && SequenceEqual(_currentProcessAllowlist, processAllowlist)
                && Equals(_currentTraffic, traffic ?? new TunnelTrafficOptions()))
            {
                Publish(true, null);
                return true;
            }

            // Any other change forces a restart, and the old host is disposed before the new one
            // starts, so two hosts never run at once.
            await StopInternalAsync().ConfigureAwait(false);

            var host = new TunnelHost();
            // Every diagnostic line is collected here so DescribeFailure can choose a message if
            // the start fails.
            var diagnostics = new List<string>();

            if (!await host.StartAsync(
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
                        // Each line is also forwarded to the optional caller log and written to
                        // the logger at warning level.
                        _logger.LogWarning("[proxyless-tunnel] {Detail}", line);
                    },
                    osxAcquireElevation,
                    _processInfoResolver.SetOrigin).ConfigureAwait(false))
            {
                // On failure the previous host is already stopped and the new one is disposed, so
                // _host stays null and the published state is inactive with the described error.
                await host.DisposeAsync().ConfigureAwait(false);
                var error = DescribeFailure(diagnostics);
                _logger.LogWarning("Proxyless tunnel failed to start: {Error}", error);
                Publish(false, error);
                return false;
            }

            // The stored settings change only after a successful start, and they are what the
            // reuse check compares against on the next call.
            _host = host;
            // The resolver is marked active only once the start has succeeded, and
            // StopInternalAsync marks it inactive on every stop path.
            _processInfoResolver.SetTunnelActive(true);
            _currentEndpoint = socks5Endpoint;
            _currentHijackIpv6 = hijackIpv6;
            _currentBypassV4 = bypassV4?.ToArray() ?? Array.Empty<string>();
            _currentBypassV6 = bypassV6?.ToArray() ?? Array.Empty<string>();
            _currentProcessAllowlist = processAllowlist?.ToArray() ?? Array.Empty<string>();
            _currentTraffic = traffic ?? new TunnelTrafficOptions();

            _logger.LogInformation(
                "Proxyless tunnel started against {Endpoint} (IPv6 hijack: {HijackIpv6}, bypass: {V4Count} v4 / {V6Count} v6, process allowlist: {AllowCount})",
                socks5Endpoint,
                hijackIpv6,
                _currentBypassV4.Count,
                _currentBypassV6.Count,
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
    /// Tears the tunnel down and records why. Used by the caller when capture mode is
    /// requested but prerequisites are missing.
    /// </summary>
    public async Task ReportUnavailable(string error)
    {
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

    private static string DescribeFailure(IReadOnlyList<string> diagnostics)
    {
        // Look for the most actionable error first — a cancelled elevation prompt, an exited
        // privileged helper, or an "ERROR " line — before falling back to the last diagnostic.
        for (int i = diagnostics.Count - 1; i >= 0; i--)
        {
            var line = diagnostics[i];

            // "1223" is matched as plain text anywhere in the line.
            if (line.Contains("1223")
                || line.Contains("ERROR_CANCELLED", StringComparison.OrdinalIgnoreCase)
                || line.Contains("canceled by the user", StringComparison.OrdinalIgnoreCase))
                return "Full-system capture needs administrator rights — the elevation prompt was declined.";

            if (line.Contains("PRIVILEGED_HELPER_EXITED", StringComparison.Ordinal))
                return "Full-system capture could not obtain administrator rights — the privileged helper exited before the tunnel started (it may have been declined, or an elevation helper such as sudo/pkexec/askpass failed). See the logs for the exit code.";

            const string marker = "ERROR ";
            var at = line.IndexOf(marker, StringComparison.Ordinal);
            if (at >= 0)
                return
                    "Full-system capture failed to start: " + line[(at + marker.Length)..].Trim();
        }

        // When no line matches, the newest line is shown as it is, and an empty list gets a fixed
        // message.
        return
            diagnostics.Count > 0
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

    private async Task StopInternalAsync()
    {
        // The resolver is told the tunnel is off even when no host exists.
        _processInfoResolver.SetTunnelActive(false);

        if (_host != null)
        {
            // The host is disposed before the fields are reset. The reset leaves an empty
            // endpoint, so the next SyncAsync cannot take the reuse path.
            await _host.DisposeAsync().ConfigureAwait(false);
            _host = null;
            _currentEndpoint = null;
            _currentHijackIpv6 = false;
            _currentBypassV4 = Array.Empty<string>();
            _currentBypassV6 = Array.Empty<string>();
            _currentProcessAllowlist = Array.Empty<string>();
            _currentTraffic = new TunnelTrafficOptions();
        }
    }

    private static bool SequenceEqual(IReadOnlyList<string> current, IReadOnlyList<string>? desired)
    {
        // A null desired list compares as empty. Order matters and comparison is ordinal, so
        // ["a","b"] and ["b","a"] differ, as do "A" and "a".
        desired ??= Array.Empty<string>();
        if (current.Count != desired.Count)
            return false;
        for (int i = 0; i < current.Count; i++)
        {
            if (!string.Equals(current[i], desired[i], StringComparison.Ordinal))
                return false;
        }
        return true;
    }

    public async ValueTask DisposeAsync()
    {
        // StopAsync takes the gate, so disposal waits for any running SyncAsync to finish before
        // the subject and gate are disposed.
        await StopAsync().ConfigureAwait(false);
        _state.Dispose();
        _gate.Dispose();
    }
}
