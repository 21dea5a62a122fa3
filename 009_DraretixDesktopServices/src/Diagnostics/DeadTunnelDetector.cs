using System;
using System.Collections.Generic;

namespace Draretix.Desktop.Services.Diagnostics
{
    /// <summary>
    /// Spots CONNECT tunnels that the client closed before sending any
    /// request. No request ever arrives, so all that is left behind is an
    /// unanswered CONNECT. That outcome usually points to certificate pinning.
    ///
    /// Only a CONNECT that is not pending, has no connection id, has no
    /// client error and has a known authority is considered.
    /// </summary>
    public static class DeadTunnelDetector
    {
        /// <summary>
        /// How long a silent CONNECT has to age before it counts as dead.
        /// </summary>
        public static readonly TimeSpan GracePeriod = TimeSpan.FromSeconds(10);

        /// <summary>
        /// How far before a silent CONNECT a sibling request on the same
        /// authority still counts.
        /// </summary>
        private static readonly TimeSpan SiblingLookBehind = TimeSpan.FromSeconds(1);

        /// <summary>
        /// Cheap prefilter, applied before any sibling index is built.
        /// </summary>
        public static bool IsCandidate(ExchangeInfo exchange)
        {
            // The timestamp check matters because a CONNECT with no ReceivedFromProxy has no age
            // to measure against GracePeriod. Method matching ignores case, as it does in
            // BuildSiblingIndex.
            return exchange.ConnectionId == 0
                && exchange.Pending == false
                && exchange.ClientErrors.Count == 0
                && string.IsNullOrEmpty(exchange.KnownAuthority) == false
                && exchange.Metrics.ReceivedFromProxy != default
                && System.MemoryExtensions.Equals(exchange.RequestHeader.Method.Span, "CONNECT".AsSpan(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Ids of every silent CONNECT in the snapshot that counts as dead.
        /// The sibling index is only built when at least one candidate exists.
        /// </summary>
        public static HashSet<int> Detect(IReadOnlyList<ExchangeInfo> exchanges, DateTime utcNow)
        {
            var result = new HashSet<int>();

            // Created only on the first candidate. Null means there are none, so no sibling index
            // is built.
            List<ExchangeInfo>? candidates = null;

            foreach (var exchange in exchanges)
            {
                if (IsCandidate(exchange))
                    (candidates ??= new List<ExchangeInfo>()).Add(exchange);
            }

            if (candidates == null)
                return result;

            var siblings = BuildSiblingIndex(exchanges);

            foreach (var candidate in candidates)
            {
                if (IsDead(candidate, siblings, utcNow))
                    result.Add(candidate.Id);
            }

            return result;
        }

        /// <summary>
        /// Checks one exchange and describes it when it counts as a dead tunnel.
        /// </summary>
        public static DeadTunnel? Describe(ExchangeInfo exchange, IReadOnlyList<ExchangeInfo> exchanges, DateTime utcNow)
        {
            if (IsCandidate(exchange) == false)
                return null;

            // This builds a new sibling index on every call. Describing many exchanges against one
            // snapshot repeats the full scan each time.
            if (IsDead(exchange, BuildSiblingIndex(exchanges), utcNow) == false)
                return null;

            // SOCKS5 tunnels carry "SOCKS5" as their HttpVersion. Any other value is reported as
            // CONNECT.
            var protocol = exchange.HttpVersion.Equals("SOCKS5", StringComparison.OrdinalIgnoreCase)
                ? "SOCKS5"
                : "CONNECT";

            var authority = $"{exchange.KnownAuthority}:{exchange.KnownPort}";

            var message = $"The client opened a {protocol} tunnel to {authority} and closed it without sending a request. " +
                          "Draretix never reached the server, so nothing was decrypted and no connection was recorded. " +
                          "This is what certificate pinning looks like: the client refused the interception certificate during the TLS handshake. " +
                          "If this host does not matter to you, add a rule that skips SSL decryption for it so the client talks to the server directly.";

            // IsCandidate has already required a non-empty KnownAuthority, so the null-forgiving
            // operator holds here.
            return new DeadTunnel(exchange.Id, exchange.KnownAuthority!, exchange.KnownPort, protocol, "Tunnel closed by the client, likely certificate pinning", message);
        }

        /// <summary>
        /// Sorted UTC request times of the non-CONNECT exchanges, per authority.
        /// </summary>
        private static Dictionary<string, List<DateTime>> BuildSiblingIndex(IReadOnlyList<ExchangeInfo> exchanges)
        {
            var siblings = new Dictionary<string, List<DateTime>>(StringComparer.OrdinalIgnoreCase);

            foreach (var exchange in exchanges)
            {
                // CONNECT exchanges are left out so that a candidate never counts as its own
                // sibling.
                if (System.MemoryExtensions.Equals(exchange.RequestHeader.Method.Span, "CONNECT".AsSpan(), StringComparison.OrdinalIgnoreCase))
                    continue;

                var stamp = exchange.Metrics.ReceivedFromProxy;

                // Without a timestamp or an authority, an exchange cannot be placed in any
                // candidate's window.
                if (stamp == default || string.IsNullOrEmpty(exchange.KnownAuthority))
                    continue;

                // The key includes the port, so traffic to the same host on another port is not a
                // sibling. Host case is ignored through the dictionary comparer.
                var key = AuthorityKey(exchange.KnownAuthority!, exchange.KnownPort);

                if (siblings.TryGetValue(key, out var times) == false)
                    siblings[key] = times = new List<DateTime>();

                // Stored in UTC to match the candidate stamp, which IsDead converts the same way.
                times.Add(stamp.ToUniversalTime());
            }

            // BinarySearch in IsDead depends on this ascending order.
            foreach (var times in siblings.Values)
                times.Sort();

            return siblings;
        }

        /// <summary>
        /// A candidate counts as dead when it has aged past the grace period
        /// and no sibling request on the same authority arrived between the
        /// look-behind before it and the grace period after it.
        /// </summary>
        private static bool IsDead(ExchangeInfo candidate, Dictionary<string, List<DateTime>> siblings, DateTime utcNow)
        {
            var stamp = candidate.Metrics.ReceivedFromProxy.ToUniversalTime();

            // A younger CONNECT may still be followed by a request, so it is not judged yet.
            if (utcNow - stamp < GracePeriod)
                return false;

            // No sibling anywhere on this authority, so nothing can fall in the window.
            if (siblings.TryGetValue(AuthorityKey(candidate.KnownAuthority!, candidate.KnownPort), out var times) == false)
                return true;

            // For example, a stamp of 12:00:00 gives a window from 11:59:59 to 12:00:10, both ends
            // inclusive.
            var windowStart = stamp - SiblingLookBehind;
            var windowEnd = stamp + GracePeriod;

            var index = times.BinarySearch(windowStart);

            // A miss returns the complement of the insertion point. Complementing it again gives
            // the first time at or after windowStart.
            if (index < 0)
                index = ~index;

            // Dead when no time lies at or after windowStart, or when the first such time is past
            // windowEnd.
            return index >= times.Count || times[index] > windowEnd;
        }

        private static string AuthorityKey(string host, int port)
        {
            return $"{host}:{port}";
        }
    }

    /// <summary>
    /// A tunnel that closed without ever sending a request, with the fields
    /// used to present it.
    /// </summary>
    public sealed class DeadTunnel
    {
        public DeadTunnel(int exchangeId, string host, int port, string protocol, string title, string message)
        {
            ExchangeId = exchangeId;
            Host = host;
            Port = port;
            Protocol = protocol;
            Title = title;
            Message = message;
        }

        public int ExchangeId { get; }

        public string Host { get; }

        public int Port { get; }

        public string Protocol { get; }

        public string Title { get; }

        public string Message { get; }
    }

    /// <summary>
    /// Ids of the exchanges that look like dead tunnels.
    /// </summary>
    public sealed class DeadTunnelState
    {
        public DeadTunnelState(List<int> exchangeIds)
        {
            ExchangeIds = exchangeIds;
        }

        public List<int> ExchangeIds { get; }
    }
}
