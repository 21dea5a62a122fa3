using Draretix.Utils.ProcessTracking;
using System.Collections.Concurrent;
using System.Net;

namespace Draretix.Desktop.Services.Tunneling
{
    /// <summary>
    /// Resolves the owning process of a connection. While a tunnel is active, the connection's
    /// visible endpoint is the upstream port of the tunnelled flow, so the resolver looks up the
    /// origin endpoint recorded for that port and resolves the process from it. When no tunnel
    /// is active, it falls straight through to plain OS resolution.
    /// </summary>
    public sealed class TunnelProcessInfoResolver : IProcessInfoResolver
    {
        private const int MaxEntries = 8192;
        private const int EntryTtlMs = 300_000; // 5 min.

        // The origin may be recorded slightly after the connection arrives — wait briefly.
        private const int MaxWaitAttempts = 10;
        /// <summary>
        /// At most 10 × 20 ms = 200 ms of waiting per connection before giving up.
        /// </summary>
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

        /// <summary>Records the true origin endpoint for a tun flow (keyed by its upstream port).</summary>
        public void SetOrigin(int upstreamPort, IPEndPoint origin)
        {
            // A reused upstream port replaces the older origin and restarts its age.
            _origins[upstreamPort] = new OriginEntry(origin, Environment.TickCount64);

            if (_origins.Count > MaxEntries)
            {
                Prune();
            }
        }

        /// <summary>Enables or disables origin matching. Disabling clears the map.</summary>
        public void SetTunnelActive(bool active)
        {
            _tunnelActive = active;

            if (!active)
            {
                _origins.Clear();
            }
        }

        public async ValueTask<ProcessInfo?> ResolveAsync(
            ProcessResolutionContext context,
            CancellationToken token)
        {
            if (!_tunnelActive)
            {
                return _resolver.Resolve(context.RemoteEndPoint);
            }

            var origin = await WaitForOriginAsync(context.RemoteEndPoint.Port, token).ConfigureAwait(false);

            if (origin is null)
            {
                // This skips OS resolution of the visible endpoint, because while tunnelling that
                // endpoint is the tunnel's upstream port.
                return null; // unattributable
            }

            return _resolver.Resolve(origin);
        }

        private async ValueTask<IPEndPoint?> WaitForOriginAsync(int upstreamPort, CancellationToken token)
        {
            var attempt = 0;

            while (attempt < MaxWaitAttempts)
            {
                if (_origins.TryGetValue(upstreamPort, out var entry))
                {
                    return entry.Origin;
                }

                try
                {
                    await Task.Delay(WaitStepMs, token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation ends the wait without throwing; the caller gets whatever the
                    // final lookup finds.
                    break;
                }

                attempt++;
            }

            // One last lookup catches an origin recorded during the final delay or after
            // cancellation, so a cancelled wait can still succeed.
            return _origins.TryGetValue(upstreamPort, out var last) ? last.Origin : null;
        }

        private void Prune()
        {
            var now = Environment.TickCount64;

            // Enumerating a ConcurrentDictionary while removing from it does not throw.
            foreach (var pair in _origins)
            {
                // Only entries older than 5 minutes are removed, so the map can stay above
                // MaxEntries when all entries are recent.
                if (pair.Value.StampMs < now - EntryTtlMs)
                {
                    _origins.TryRemove(pair.Key, out _);
                }
            }
        }

        private readonly record struct OriginEntry(IPEndPoint Origin, long StampMs);
    }
}
