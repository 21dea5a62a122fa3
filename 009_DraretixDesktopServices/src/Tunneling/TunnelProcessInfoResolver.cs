/*
 * Finds the local process behind a captured connection. While the tunnel is inactive it resolves
 * the connection's remote endpoint directly. While the tunnel is active it looks up that
 * endpoint's port in a table of origin endpoints fed by SetOrigin, waiting up to about 200 ms for
 * an entry to appear, and resolves the origin instead. If no origin turns up, the result is null
 * rather than the helper's process. The manager flips the active flag from its own calls while
 * lookups run on other threads, which is why the flag is volatile and the table concurrent.
 */
using System.Collections.Concurrent;
using System.Net;
using Draretix.Utils.ProcessTracking;

namespace Draretix.Desktop.Services.Tunneling;

/// <summary>
/// Attributes desktop-capture captures to the local process that originated the traffic.
/// </summary>
/// <remarks>
/// Behind the proxyless tunnel the capture engine's connection source is the loopback leg
/// <c>tun2socks &lt;-&gt; draretix</c>, so asking the OS about the connection's <em>remote</em>
/// side would resolve the tun2socks helper rather than the captured application.
/// The tunnel host reports the origin endpoint of each connection; this resolver waits for
/// that origin endpoint to be published against the capture connection's upstream port and
/// resolves *its* owning process.
/// </remarks>
public sealed class TunnelProcessInfoResolver : IProcessInfoResolver
{
    /// <summary>
    /// The table is pruned only once it holds more than 8192 ports, and entries older than five
    /// minutes are removed at that point. Lookups wait at most 10 × 20 ms = 200 ms.
    /// </summary>
    private const int MaxEntries = 8192;
    private const int EntryTtlMs = 5 * 60 * 1000;
    private const int MaxWaitAttempts = 10;
    private const int WaitStepMs = 20;

    private readonly ILocalProcessResolver _resolver;
    private readonly ConcurrentDictionary<int, OriginEntry> _origins = new();
    private volatile bool _tunnelActive;

    public TunnelProcessInfoResolver() : this(new LocalProcessResolver())
    {
    }

    public TunnelProcessInfoResolver(ILocalProcessResolver resolver)
    {
        _resolver = resolver;
    }

    /// <summary>Records the origin endpoint reported for a given upstream (loopback) port.</summary>
    public void SetOrigin(int upstreamPort, IPEndPoint origin)
    {
        // A later report for the same port replaces the earlier one, and the timestamp uses the
        // monotonic millisecond tick count that Prune compares against.
        _origins[upstreamPort] = new OriginEntry(origin, Environment.TickCount64);

        // If every entry is younger than five minutes, nothing is removed, and the count stays
        // above the limit, so each further add runs another full scan.
        if (_origins.Count > MaxEntries)
            Prune();
    }

    /// <summary>
    /// Toggles origin-aware resolution. When the proxyless tunnel is down the connection
    /// source is a genuine remote host again, so resolution defers back to the wrapped
    /// resolver and any stale mappings are dropped.
    /// </summary>
    public void SetTunnelActive(bool active)
    {
        _tunnelActive = active;

        // Clearing on deactivation stops a mapping from one tunnel session being matched against a
        // port reused later.
        if (!active)
            _origins.Clear();
    }

    public async ValueTask<ProcessInfo?> ResolveAsync(
        ProcessResolutionContext context,
        CancellationToken token)
    {
        // With the tunnel down, the connection's own remote endpoint is the real peer, so it goes
        // straight to the wrapped resolver.
        if (!_tunnelActive)
            return _resolver.Resolve(context.RemoteEndPoint);

        // The remote port of the capture connection is the upstream port the tunnel host reported
        // in SetOrigin.
        var origin = await WaitForOriginAsync(context.RemoteEndPoint.Port, token).ConfigureAwait(false);

        // No attributed origin: the packet did not transit the tunnel via SOCKS5 (system
        // traffic, or a connection predating it). Leave it unattributed rather than
        // resolving the helper process.
        return origin is null ? null : _resolver.Resolve(origin);
    }

    /// <summary>
    /// draretix can observe a connection before its origin has been reported by the tunnel
    /// host, so a close lookup can race it. Give the mapping a bounded chance to arrive; a
    /// connection owned by a local application stays open far longer than the wait, while a
    /// helper-owned one gives up without ever having resolved a wrong process.
    /// </summary>
    private async ValueTask<IPEndPoint?> WaitForOriginAsync(int upstreamPort, CancellationToken token)
    {
        // The table is checked before each 20 ms delay. Cancellation ends the waiting early, but a
        // final check still runs below.
        for (var attempt = 0; attempt < MaxWaitAttempts; attempt++)
        {
            if (_origins.TryGetValue(upstreamPort, out var entry))
                return entry.Origin;

            try
            {
                await Task.Delay(WaitStepMs, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }

        // This final check catches an origin reported during the last delay or just before a
        // cancellation.
        return _origins.TryGetValue(upstreamPort, out var late) ? late.Origin : null;
    }

    /// <summary>
    /// ConcurrentDictionary allows removal while it is being enumerated. Entries are never removed
    /// when a lookup uses them; they leave only through this method or SetTunnelActive(false).
    /// </summary>
    private void Prune()
    {
        var cutoff = Environment.TickCount64 - EntryTtlMs;

        foreach (var entry in _origins)
        {
            if (entry.Value.StampMs < cutoff)
                _origins.TryRemove(entry.Key, out _);
        }
    }

    private readonly record struct OriginEntry(IPEndPoint Origin, long StampMs);
}
