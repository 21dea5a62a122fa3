/*
 * Infers which captured connection carried an exchange whose record has no connection id. Resolve
 * returns a stored id directly. Otherwise it keeps connections to the same host and port that have
 * a capture and opened no more than 5 s after the proxy received the request, and analyzes the 8
 * most recently opened. For each one it finds the earliest client payload segment in a time window
 * that no other exchange on that connection covers, and picks the candidate with the smallest
 * delay. OpenedAt, ReadyAt and Utc treat default timestamps as missing, and all comparisons use
 * UTC.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Draretix.Readers;

namespace Draretix.Desktop.Services.Pcap.Analysis
{
    
    public sealed class CaptureConnectionResolver
    {


        /// <summary>
        /// For a reused connection, the latest a request segment may appear after the proxy
        /// received the request.
        /// </summary>
        private const double MaxWireDelayMs = 100;

        /// <summary>
        /// For a connection opened for this request, the delay is counted from when it became
        /// ready, because the handshake delays the first send.
        /// </summary>
        private const double MaxWireDelayAfterHandshakeMs = 500;

        private const double MaxConnectDelayMs = 5000;

        /// <summary>
        /// Tolerated skew between the capture clock and the proxy clock.
        /// </summary>
        private const double ClockToleranceMs = 2;
        
        /// <summary>
        /// Margin added on both sides of a sibling exchange's send window.
        /// </summary>
        private const double SiblingClaimMs = 10;

        /// <summary>
        /// Bounds how many captures are analyzed per call.
        /// </summary>
        private const int MaxCandidates = 8;

        private readonly PcapAnalysisService _pcap;

        public CaptureConnectionResolver(PcapAnalysisService pcap)
        {
            _pcap = pcap;
        }

        /// <param name="connections">Optional preloaded connection list, will be read from the reader when not provided.</param>
        /// <param name="exchanges">Optional preloaded exchange list of the connection discovery pass, will be read from the reader when not provided.</param>
        public ResolvedConnection? Resolve(
            IArchiveReader reader,
            ExchangeInfo exchange,
            IReadOnlyCollection<ConnectionInfo>? connections = null,
            IReadOnlyCollection<ExchangeInfo>? exchanges = null)
        {
            // A recorded id wins and is reported as not inferred, with no note.
            if (exchange.ConnectionId != 0)
                return new ResolvedConnection(exchange.ConnectionId, false);

            var received = exchange.Metrics.ReceivedFromProxy;

            // A default DateTime means the receive time was never recorded, so there is nothing to
            // match.
            if (received == default || string.IsNullOrEmpty(exchange.KnownAuthority))
                return null;

            // OpenedAt and ReadyAt return UTC, so the receive time must be UTC too for the
            // comparisons to hold.
            received = received.ToUniversalTime();

            connections ??= reader.ReadAllConnections().ToList();

            // Example: if the request was received at 10:00:00.000, a connection opened at
            // 10:00:04.900 qualifies and one opened at 10:00:05.100 does not. Ordering newest
            // first before Take(8) keeps the most recent candidates.
            var candidates = connections
                .Where(c => c.Authority != null
                            && string.Equals(c.Authority.HostName, exchange.KnownAuthority, StringComparison.OrdinalIgnoreCase)
                            && c.Authority.Port == exchange.KnownPort
                            && OpenedAt(c) <= received.AddMilliseconds(MaxConnectDelayMs)
                            && reader.HasCapture(c.Id))
                .OrderByDescending(OpenedAt)
                .Take(MaxCandidates)
                .ToList();

            if (candidates.Count == 0)
                return null;

            exchanges ??= reader.ReadAllExchanges().ToList();

            ResolvedConnection? best = null;

            var bestDelay = double.MaxValue;

            foreach (var candidate in candidates)
            {
                ConnectionCaptureAnalysis analysis;

                try
                {
                    // Any analysis exception only drops this candidate.
                    analysis = _pcap.Analyze(reader, candidate.Id, candidate);
                }
                catch
                {
                    continue;
                }

                // If the capture ends more than 2 ms before the receive time, it cannot hold the
                // request bytes.
                if (analysis == null || analysis.Client == null || analysis.Packets.Count == 0
                    || analysis.Flow.LastPacketUtc == null
                    || analysis.Flow.LastPacketUtc < received.AddMilliseconds(-ClockToleranceMs))
                {
                    continue;
                }

                // Exchanges already attributed to this candidate, excluding the one being
                // resolved.
                var siblings = exchanges
                    .Where(e => e.ConnectionId == candidate.Id && e.Id != exchange.Id)
                    .ToList();

                // The exchange stream is the tail of the connection capture, so the lower
                // bound is relaxed a little and the wire delay measured against the moment
                // sending started, which is reported at line rate.
                var windowStart = received.AddMilliseconds(-ClockToleranceMs);

                // A connection opened inside the window was opened for this request, so the window
                // end is measured from ReadyAt.
                var sameConnectionAttempt = OpenedAt(candidate) > windowStart;

                // Example: a request received at t on a reused connection gives [t-2ms, t+100ms];
                // a new connection ready at t+300ms ends at t+800ms.
                var windowEnd = sameConnectionAttempt
                    ? ReadyAt(candidate).AddMilliseconds(MaxWireDelayAfterHandshakeMs)
                    : received.AddMilliseconds(MaxWireDelayMs);

                // On multiplexed connections, sibling requests interleave, so ClaimedBySibling
                // only claims their request-sending phase.
                var multiplexed = string.Equals(candidate.HttpVersion, "HTTP/2", StringComparison.OrdinalIgnoreCase)
                                  || string.Equals(candidate.HttpVersion, "HTTP/3", StringComparison.OrdinalIgnoreCase);

                // Lower bound of the request send, the capture clock is not guaranteed
                // to share the proxy clock so a small negative offset is tolerated.
                var firstAppData = analysis.Tls.FirstClientAppDataAtMs is { } appMs && analysis.Flow.FirstPacketUtc != null
                    ? analysis.Flow.FirstPacketUtc.Value.AddMilliseconds(appMs - ClockToleranceMs)
                    : (DateTime?)null;

                // The segment must come from the client and carry payload. It must not come before
                // the first TLS application data, which excludes handshake records, and must not
                // fall in a sibling's window.
                var firstSend = analysis.Packets
                    .Where(p => p.PayloadLength > 0
                                && TcpFlowAnalyzer.IsFrom(p, analysis.Client)
                                && p.TimestampUtc >= windowStart
                                && p.TimestampUtc <= windowEnd
                                && (firstAppData == null || p.TimestampUtc >= firstAppData)
                                && !ClaimedBySibling(p.TimestampUtc, siblings, multiplexed))
                    .OrderBy(p => p.TimestampUtc)
                    .FirstOrDefault();

                if (firstSend == null)
                    continue;

                // Segments up to 2 ms before the receive time count as zero delay.
                var delay = Math.Max(0, (firstSend.TimestampUtc - received).TotalMilliseconds);

                // A strict comparison keeps the earlier, more recently opened candidate on ties.
                if (delay >= bestDelay)
                    continue;

                bestDelay = delay;
                best = new ResolvedConnection(
                    candidate.Id,
                    true,
                    $"Inferred: the record of exchange {exchange.Id} has no connection id, but the capture of connection {candidate.Id} " +
                    $"({candidate.Authority!.HostName}:{candidate.Authority.Port}{(sameConnectionAttempt ? ", opened for this request" : "")}) " +
                    $"shows request bytes sent {Math.Round(delay, 1)} ms after the proxy received the request, " +
                    "unaccounted for by any other exchange on that connection.");
            }

            return best;
        }

        /// <summary>
        /// Falls back from TCP opened to TCP opening to DNS start. If all are default, a default
        /// value converted to UTC is returned.
        /// </summary>
        private static DateTime OpenedAt(ConnectionInfo connection)
        {
            var value = connection.TcpConnectionOpened != default
                ? connection.TcpConnectionOpened
                : connection.TcpConnectionOpening != default
                    ? connection.TcpConnectionOpening
                    : connection.DnsSolveStart;

            return value.ToUniversalTime();
        }

        /// <summary>
        /// Falls back from TLS end to TCP opened to DNS end, and then to OpenedAt.
        /// </summary>
        private static DateTime ReadyAt(ConnectionInfo connection)
        {
            var value = connection.SslNegotiationEnd != default
                ? connection.SslNegotiationEnd
                : connection.TcpConnectionOpened != default
                    ? connection.TcpConnectionOpened
                    : connection.DnsSolveEnd;

            return value != default ? value.ToUniversalTime() : OpenedAt(connection);
        }

        /// <summary>
        /// True when the segment falls inside the send window of a sibling exchange
        /// of the same connection, meaning it does not belong to this candidate.
        /// </summary>
        private static bool ClaimedBySibling(DateTime segmentUtc, List<ExchangeInfo> siblings, bool multiplexed)
        {
            foreach (var sibling in siblings)
            {
                var metrics = sibling.Metrics;

                var start = Utc(metrics.RequestHeaderSending) ?? Utc(metrics.RequestHeaderSent);
                // Without multiplexing, the connection stays busy until the response finishes, so
                // the window runs to the latest recorded response or request milestone.
                var end = Utc(metrics.ResponseBodyEnd) ?? Utc(metrics.ResponseHeaderEnd) ?? Utc(metrics.RequestBodySent) ?? Utc(metrics.RequestHeaderSent) ?? start;

                if (multiplexed)
                    end = Utc(metrics.RequestBodySent) ?? Utc(metrics.RequestHeaderSent) ?? start;

                // A sibling with no send timestamps claims nothing.
                if (start == null || end == null)
                    continue;

                // Example: a sibling from 10:00:01.000 to 10:00:01.200 claims segments from
                // 10:00:00.990 to 10:00:01.210.
                if (segmentUtc >= start.Value.AddMilliseconds(-SiblingClaimMs) && segmentUtc <= end.Value.AddMilliseconds(SiblingClaimMs))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Returning null for default lets the ?? chains skip timestamps that were never recorded.
        /// </summary>
        private static DateTime? Utc(DateTime value)
            => value == default ? null : value.ToUniversalTime();
    }

    /// <summary>
    /// ResolvedConnection holds the chosen id, whether it was inferred, and an explanatory note
    /// that is set only for inferred results.
    /// </summary>
    public sealed class ResolvedConnection
    {
        public ResolvedConnection(int connectionId, bool inferred, string? note = null)
        {
            ConnectionId = connectionId;
            Inferred = inferred;
            Note = note;
        }

        public int ConnectionId { get; }

        public bool Inferred { get; }

        public string? Note { get; }
    }
}
