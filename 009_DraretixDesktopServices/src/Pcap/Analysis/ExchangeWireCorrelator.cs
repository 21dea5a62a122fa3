/*
 * Places one proxy-recorded exchange on a packet capture of its TCP connection and explains where
 * its time went. Correlate first maps the exchange's metric stamps onto the capture clock through
 * ResolveUtc. It then finds the last request segment, the first response segment and the server's
 * acknowledgement of the request. BuildPhase splits the wire into request, waiting and response
 * phases, and Overlaps counts sibling exchanges sharing the connection. BuildVerdict turns these
 * figures into a verdict and an evidence list. An uncorrelated result with a note is returned
 * early when the capture or the exchange timing cannot support this.
 */
using Draretix.Core;
using System.Linq;

namespace Draretix.Desktop.Services.Pcap.Analysis;

/// <summary>
/// Places one exchange's lifecycle on the dialog's wire: which packets carried its request,
/// how long the server was silent afterwards, when its response flowed, and which
/// retransmissions/gaps fell on it. The verdict is never a formula alone: it lists every
/// observation it is based on.
/// </summary>
public static class ExchangeWireCorrelator
{
    /// <summary>
    /// Slack added to window edges to absorb timestamp rounding; the response lower bound uses
    /// twice this, 4 ms.
    /// </summary>
    private const double ToleranceMs = 2;

    public static ExchangeWireAnalysis Correlate(
        ConnectionCaptureAnalysis analysis,
        ExchangeInfo exchange,
        IReadOnlyList<ExchangeInfo> siblings)
    {
        var metrics = exchange.Metrics;
        var flow = analysis.Flow;

        // Everything below needs the capture's first and last packet times and the client
        // endpoint, so without them there is nothing to place.
        if (analysis.Packets.Count == 0 || flow.FirstPacketUtc == null || flow.LastPacketUtc == null
            || analysis.Client == null)
            return new ExchangeWireAnalysis
            {
                ExchangeId = exchange.Id,
                ConnectionId = analysis.ConnectionId,
                Correlated = false,
                Note = "no packets in the capture for this connection",
            };

        var first = flow.FirstPacketUtc.Value;
        var last = flow.LastPacketUtc.Value;

        // ResolveUtc gives null for unset stamps. A missing header-sending stamp falls back to the
        // proxy receive time, and the request end prefers the body-sent stamp over the header-sent
        // one.
        var received = ResolveUtc(metrics.ReceivedFromProxy, first, last);
        var requestStart = ResolveUtc(metrics.RequestHeaderSending, first, last) ?? received;
        var requestEnd = ResolveUtc(metrics.RequestBodySent, first, last)
                         ?? ResolveUtc(metrics.RequestHeaderSent, first, last);
        var responseStart = ResolveUtc(metrics.ResponseHeaderStart, first, last);
        var responseEnd = ResolveUtc(metrics.ResponseBodyEnd, first, last)
                          ?? ResolveUtc(metrics.ResponseHeaderEnd, first, last);

        // Offsets are counted from the first captured packet and rounded to three decimals, i.e.
        // microsecond resolution.
        double? StartMs(DateTime t) => Math.Round((t - first).TotalMilliseconds, 3);

        // An exchange starting more than 2 s after the last packet, or ending more than 2 s before
        // the first, cannot be on this capture. The end used is responseEnd, or requestEnd when no
        // response end is known.
        if (requestStart == null || requestEnd == null
            || requestStart > last.AddSeconds(2) || (responseEnd ?? requestEnd) < first.AddSeconds(-2))
            return new ExchangeWireAnalysis
            {
                ExchangeId = exchange.Id,
                ConnectionId = analysis.ConnectionId,
                Correlated = false,
                Note = requestStart == null || requestEnd == null
                    ? "the exchange has no request timing (never sent?)"
                    : "the exchange timing falls outside the captured packets (clock mismatch or capture started late)",
                HandshakeRttMs = flow.HandshakeRttMs,
            };

        var client = analysis.Client;

        // Direction is judged only against the client endpoint; any packet not from the client is
        // treated as server traffic.
        bool FromClient(TcpPacket p) => TcpFlowAnalyzer.IsFrom(p, client);

        // Request packets: client→server payload between the start stamp and the end stamp (with
        // a small tolerance for tick rounding). The last one carries the final request byte.
        var requestWindowStart = requestStart.Value.AddMilliseconds(-ToleranceMs);
        // Example: request stamps at .100 and .105 s give a window of .098 to .107 s.
        var requestWindowEnd = requestEnd.Value.AddMilliseconds(ToleranceMs);

        bool InRequestWindow(TcpPacket p) =>
            p.PayloadLength > 0 && FromClient(p)
                                && p.TimestampUtc >= requestWindowStart && p.TimestampUtc <= requestWindowEnd;

        // Taking the last match relies on Packets being in capture-time order. When no segment
        // matches, the proxy's request-end stamp stands in for the wire time.
        var lastRequestSegment = analysis.Packets.Where(InRequestWindow).LastOrDefault();
        var requestEndWire = lastRequestSegment?.TimestampUtc ?? requestEnd.Value;

        // Response first packet: the earliest server→client payload at or after the header stamp.
        TcpPacket? responseFirstPacket = responseStart == null
            ? null
            : analysis.Packets.FirstOrDefault(p =>
                p.PayloadLength > 0 && !FromClient(p)
                && p.TimestampUtc > requestEndWire
                && p.TimestampUtc >= responseStart.Value.AddMilliseconds(-ToleranceMs * 2)
                && p.TimestampUtc <= responseStart.Value.AddMilliseconds(ToleranceMs));

        // With no matching packet the proxy's header stamp is used; this stays null when there is
        // no response stamp at all.
        var responseWireStart = responseFirstPacket?.TimestampUtc ?? responseStart;

        // Phases, in the dialog.
        var phases = new List<WirePhase>
        {
            BuildPhase("request", requestWindowStart, requestEndWire, analysis, inclusiveEnd: true),
        };

        // The start is exclusive so the last request segment, stamped exactly at requestEndWire,
        // is not counted again in the wait. The end is exclusive so the first response packet
        // falls only in the response phase.
        if (responseWireStart != null)
            phases.Add(BuildPhase("waiting", requestEndWire, responseWireStart.Value, analysis, inclusiveEnd: false, exclusiveStart: true));

        // The response phase needs both ends. Its end is widened by the tolerance so the final
        // segment is not lost to rounding.
        if (responseWireStart != null && responseEnd != null)
            phases.Add(BuildPhase("response", responseWireStart.Value,
                responseEnd.Value.AddMilliseconds(ToleranceMs), analysis, inclusiveEnd: true));

        // The request acknowledgement: when the server received the last request byte.
        double? requestAckedAfterMs = null;

        if (lastRequestSegment != null)
        {
            // Sequence number just past the last request byte. The uint addition wraps modulo 2^32
            // like TCP sequence space.
            var end = lastRequestSegment.SequenceNumber + (uint)lastRequestSegment.PayloadLength;

            // A cumulative ACK covers the request when ack minus end is non-negative as a signed
            // 32-bit value, which survives wraparound. Example: end 0xFFFFFFF0 and ack 5 give a
            // difference of 21, so it counts as covered.
            var ack = analysis.Packets.FirstOrDefault(p =>
                !FromClient(p) && p.Has(TcpFlags.Ack) && p.TimestampUtc >= lastRequestSegment.TimestampUtc
                && (int)(p.AcknowledgmentNumber - end) >= 0);

            if (ack != null)
                requestAckedAfterMs = Math.Round((ack.TimestampUtc - lastRequestSegment.TimestampUtc)
                    .TotalMilliseconds, 3);
        }

        // Decomposition of the wait: the silent part (last request byte to first response byte)
        // reads as server-side think time only when the request was already acknowledged by then:
        // otherwise part of this silence is simply the network round trip for the request to reach
        // the server and its acknowledgement to come back (the response can then appear almost
        // immediately once the server starts sending, without any server think time being involved).
        double? wireWaitingMs = lastRequestSegment != null && responseFirstPacket != null
            ? Math.Round((responseFirstPacket.TimestampUtc - lastRequestSegment.TimestampUtc).TotalMilliseconds, 3)
            : null;

        // The ack delay is subtracted from the silent wait and clamped at zero. Example: a 120 ms
        // wait with the ack after 30 ms leaves 90 ms of server time.
        double? serverThinkMs = wireWaitingMs.HasValue && requestAckedAfterMs.HasValue
            ? Math.Round(Math.Max(0, wireWaitingMs.Value - requestAckedAfterMs.Value), 3)
            : null;

        // The siblings list may contain this exchange, so it is excluded by Id. Overlap is tested
        // against this exchange's span from request start to response end, or to request end when
        // no response end is known.
        var concurrent = siblings.Count(s =>
            s.Id != exchange.Id
            && Overlaps(s,
                requestStart.Value,
                responseEnd ?? requestEnd.Value,
                first,
                last));

        var (verdict, evidence) = BuildVerdict(
            phases, metrics, wireWaitingMs, requestAckedAfterMs, serverThinkMs, concurrent, flow, exchange);

        return new ExchangeWireAnalysis
        {
            ExchangeId = exchange.Id,
            ConnectionId = analysis.ConnectionId,
            Correlated = true,
            ExchangeStartMs = StartMs(received ?? requestStart.Value),
            ConcurrentExchangesOnConnection = concurrent,
            ConnectionReused = metrics.ReusingConnection,
            Phases = phases,
            ProxyWaitingMs = responseStart == null ? null : (int)(responseStart.Value - requestEnd.Value).TotalMilliseconds,
            WireWaitingMs = wireWaitingMs,
            RequestAckedAfterMs = requestAckedAfterMs,
            ServerThinkTimeMs = serverThinkMs,
            HandshakeRttMs = flow.HandshakeRttMs,
            Verdict = verdict,
            Evidence = evidence,
        };
    }

    /// <summary>
    /// The sibling's start prefers the header-sending stamp over the proxy receive stamp. Its end
    /// prefers response body end, then header end, else the start, making a zero-length span.
    /// Strict comparisons mean spans that only touch do not overlap.
    /// </summary>
    private static bool Overlaps(ExchangeInfo sibling, DateTime start, DateTime end, DateTime first, DateTime last)
    {
        var siblingStart = ResolveUtc(sibling.Metrics.RequestHeaderSending, first, last)
                           ?? ResolveUtc(sibling.Metrics.ReceivedFromProxy, first, last);
        var siblingEnd = ResolveUtc(sibling.Metrics.ResponseBodyEnd, first, last)
                         ?? ResolveUtc(sibling.Metrics.ResponseHeaderEnd, first, last)
                         ?? siblingStart;

        if (siblingStart == null || siblingEnd == null)
            return false;

        return siblingStart < end && siblingEnd > start;
    }

    /// <summary>
    /// Counts payload segments and bytes in each direction, plus TCP events of interest, inside one
    /// time window. analysis.Ms converts the bounds to offsets for display.
    /// </summary>
    private static WirePhase BuildPhase(
        string name,
        DateTime from,
        DateTime to,
        ConnectionCaptureAnalysis analysis,
        bool inclusiveEnd,
        bool exclusiveStart = false)
    {
        var client = analysis.Client;
        var phase = new WirePhase
        {
            Name = name,
            FromMs = analysis.Ms(from),
            ToMs = analysis.Ms(to),
        };

        // Start is inclusive unless exclusiveStart is set; end is inclusive only when inclusiveEnd
        // is set.
        bool InWindow(DateTime t)
        {
            if (exclusiveStart ? t <= from : t < from)
                return false;

            return inclusiveEnd ? t <= to : t < to;
        }

        foreach (var packet in analysis.Packets)
        {
            // Stopping at the first later packet assumes Packets are sorted by time. Events below
            // are scanned in full instead.
            if (packet.TimestampUtc > to)
                break;

            if (!InWindow(packet.TimestampUtc))
                continue;

            // Segments without payload, such as pure ACKs and bare SYN/FIN, add nothing to segment
            // or byte counts.
            if (packet.PayloadLength == 0)
                continue;

            if (TcpFlowAnalyzer.IsFrom(packet, client))
            {
                phase.OutboundSegments++;
                phase.OutboundBytes += packet.PayloadLength;
            }
            else
            {
                phase.InboundSegments++;
                phase.InboundBytes += packet.PayloadLength;
            }
        }

        foreach (var evt in analysis.Flow.Events)
        {
            if (!InWindow(evt.AtUtc))
                continue;

            // Event kinds not listed here are ignored.
            switch (evt.Kind)
            {
                // Ordinary, fast and spurious retransmissions all count the same.
                case TcpEventKind.Retransmission:
                case TcpEventKind.FastRetransmission:
                case TcpEventKind.SpuriousRetransmission:
                    phase.Retransmissions++;
                    break;
                case TcpEventKind.DuplicateAck:
                    phase.DuplicateAcks++;
                    break;
                case TcpEventKind.ZeroWindow:
                    phase.ZeroWindows++;
                    break;
                case TcpEventKind.MissingSegment:
                    phase.MissingSegments++;
                    break;
                case TcpEventKind.IdleGap:
                    phase.IdleGaps++;
                    break;
            }
        }

        return phase;
    }

    /// <summary>
    /// Evidence lines are appended in a fixed order regardless of the verdict, so readers always
    /// see the same sequence of observations.
    /// </summary>
    private static (string Verdict, List<string> Evidence) BuildVerdict(
        List<WirePhase> phases,
        ExchangeMetrics metrics,
        double? wireWaitingMs,
        double? requestAckedAfterMs,
        double? serverThinkMs,
        int concurrent,
        TcpFlowAnalysis flow,
        ExchangeInfo exchange)
    {
        var evidence = new List<string>();
        // Phases are looked up by name; any phase Correlate did not add comes back null and its
        // evidence line is skipped.
        var request = phases.FirstOrDefault(p => p.Name == "request");
        var waiting = phases.FirstOrDefault(p => p.Name == "waiting");
        var response = phases.FirstOrDefault(p => p.Name == "response");

        // The handshake line appears only for a new connection with a measured RTT, and is marked
        // when the handshake itself was not in the capture.
        if (!metrics.ReusingConnection && flow.HandshakeRttMs is { } rtt)
            evidence.Add(
                $"new connection: TCP handshake {rtt:F1} ms" +
                (flow.HandshakeCaptured ? "" : " (not captured)"));

        if (request != null)
            evidence.Add(
                $"request: {request.OutboundBytes} bytes in {request.OutboundSegments} segment(s) over {request.DurationMs:F1} ms" +
                (request.Retransmissions > 0 ? $", {request.Retransmissions} retransmission(s)" : ""));

        if (requestAckedAfterMs != null)
            evidence.Add($"server acked the request {requestAckedAfterMs:F1} ms after the last request byte");

        if (waiting != null)
        {
            var note = $"waiting: {waiting.DurationMs:F1} ms";

            // Server bytes arriving during the wait are called out because they mean the silence
            // was not total.
            if (waiting.InboundBytes > 0)
                note += $" ({waiting.InboundBytes} bytes from the server flowed during the wait: " +
                        "another response on the same connection, or TLS records the proxy could not yet frame)";

            evidence.Add(note);
        }

        if (serverThinkMs != null)
            evidence.Add($"server think time ≈ {serverThinkMs:F1} ms (request acked → first response byte)");

        if (response != null)
            evidence.Add(
                $"response: {response.InboundBytes} bytes in {response.InboundSegments} segment(s) over {response.DurationMs:F1} ms" +
                (response.Retransmissions + response.MissingSegments > 0
                    ? $", {response.Retransmissions} retransmission(s), {response.MissingSegments} gap(s)"
                    : "")
                + (response.ZeroWindows > 0 ? $", {response.ZeroWindows} zero-window event(s)" : ""));

        if (concurrent > 0)
            evidence.Add(
                $"{concurrent} other exchange(s) were in flight on this connection at the same time (multiplexing/pipelining): attribution is approximate");

        // Rules are tried in order and the first match wins: no wait phase, loss toward the
        // server, loss on the download path, zero window, server think time, network latency,
        // head-of-line sharing, then a fallback.
        string Pick()
        {
            var wait = waiting?.DurationMs ?? 0;

            // There is no waiting phase only when no response start could be resolved.
            if (waiting == null)
                return "no response observed for this exchange";

            // A retransmission of the request while the server was silent: the loss happened on the path TO the server.
            if (waiting.Retransmissions > 0 && (request!=null ? request.OutboundBytes : 0) > 0 && waiting.InboundBytes == 0)
                return $"the {wait:F0} ms wait is network loss: request data was retransmitted before the server answered";

            // Loss on the download path.
            if (waiting.MissingSegments > 0 || (response?.MissingSegments ?? 0) > 0 || (response?.Retransmissions ?? 0) > 0)
                return "packet loss on the download path slowed the response";

            // The receiver stopped reading.
            if (response!=null && response.ZeroWindows>0)
                return "the client (this host) stopped reading: receive window hit zero during the response";

            // The request was acknowledged quickly but the response took a while: that is server think time.
            if (serverThinkMs is { } think && wireWaitingMs is { } waited && think > waited * 0.6)
                return concurrent > 0
                    ? $"mostly server-side time ({think:F0} ms after the request was acked), but the connection was shared so head-of-line blocking is possible"
                    : $"server think time: the request was acked after {requestAckedAfterMs:F0} ms and the server took {think:F0} ms to send the first byte";

            // The two 60% rules cannot both fire unclamped, since think plus ack delay equals the
            // wait. Example: a 100 ms wait with a 70 ms ack delay leaves 30 ms of think time,
            // fails the think rule and matches this one.
            if (requestAckedAfterMs is { } acked && wireWaitingMs is { } waited2 && acked > waited2 * 0.6)
                return $"network latency dominates: {acked:F0} ms of the {waited2:F0} ms wait is the round trip to the server";

            // Reached only when neither the ack delay nor the think time clearly dominates.
            if (waiting.InboundBytes > 0 && concurrent > 0)
                return "waiting on a shared connection: bytes for other exchanges flowed during this exchange's wait (head-of-line)";

            // The fallback separates quick exchanges from slower ones at a 50 ms wait.
            return wait < 50
                ? "fast: no anomaly on the wire"
                : "no anomaly on the wire; time split between network and server as detailed";
        }

        var verdict = Pick();

        // Added after the verdict is chosen, for new secure connections whose wait is under twice
        // the handshake RTT.
        if (!metrics.ReusingConnection && flow.HandshakeRttMs is { } rttAfter && exchange.Secure
            && (waiting?.DurationMs ?? 0) < rttAfter * 2)
            evidence.Add("note: this exchange also paid the connection setup (TCP + TLS) before the request phase");

        return (verdict, evidence);
    }

    /// <summary>
    /// Resolves a metric timestamp to UTC. A value already in UTC resolves as it is; a value in
    /// LOCAL time is converted; and an UNSPECIFIED one is read as UTC unless that lands outside
    /// the capture, in which case the local reading is used when it fits the capture.
    /// </summary>
    public static DateTime? ResolveUtc(DateTime instant, DateTime first, DateTime last)
    {
        // DateTime's default value marks a stamp that was never set.
        if (instant == default)
            return null;

        // An unspecified stamp is first read as UTC.
        var asUtc = instant.Kind switch
        {
            DateTimeKind.Utc => instant,
            DateTimeKind.Local => instant.ToUniversalTime(),
            _ => DateTime.SpecifyKind(instant, DateTimeKind.Utc),
        };

        // Five minutes of slack either side of the capture. Example: on a UTC+2 host, capture
        // 10:00–10:01 UTC and an unspecified stamp of 12:00:30 fail as UTC but fit as local time,
        // giving 10:00:30.
        var inCapture = asUtc >= first.AddMinutes(-5) && asUtc <= last.AddMinutes(5);

        if (inCapture)
            return asUtc;

        var asLocal = DateTime.SpecifyKind(instant, DateTimeKind.Local).ToUniversalTime();

        // When neither reading fits, the UTC reading is returned and Correlate's 2 s bounds check
        // then reports a mismatch.
        return asLocal >= first.AddMinutes(-5) && asLocal <= last.AddMinutes(5)
            ? asLocal
            : asUtc;
    }
}
