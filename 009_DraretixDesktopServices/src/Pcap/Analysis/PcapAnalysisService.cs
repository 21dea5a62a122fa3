/*
 * Reads a connection's raw pcapng capture, decodes its frames into TCP packets and derives TCP
 * flow and TLS statistics from them, keeping one result per capture file in a dictionary shared by
 * all calls. Analyze is the entry point: it builds a key from the capture file's identity and,
 * through a Lazy, runs Load at most once per key. GetPackets takes an analysis that is already
 * built and returns one filtered, paged slice of its packet list, using predicates built from
 * space-separated filter terms. BuildSessionReport calls Analyze for many connections in turn and
 * folds the results into per-host summaries, session totals and text findings.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using Draretix.Readers;

namespace Draretix.Desktop.Services.Pcap.Analysis;

/// <summary>
/// Produces the transport-level picture of a captured connection:
/// TCP flow, handshake RTT, retransmissions and TLS negotiation,
/// plus a navigable packet list. Analysis is cached per (archive, connection).
/// </summary>
public sealed class PcapAnalysisService
{
    /// <summary>
    /// Values are Lazy wrappers, so concurrent callers asking for the same key share one Load run
    /// instead of each decoding the capture. A null result from Load is stored and returned like
    /// any other value.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<ConnectionCaptureAnalysis>> _cache
        = new();

    /// <summary>
    /// Both analyzers are single instances reused by every analysis this service runs.
    /// </summary>
    private readonly TcpFlowAnalyzer _flowAnalyzer = new();
    private readonly TlsRecordAnalyzer _tlsAnalyzer = new();

    /// <summary>
    /// Returns null when the reader has no raw capture stream for the connection. Results are
    /// memoised only for directory-backed archives whose capture file exists; for any other reader
    /// every call decodes the capture again.
    /// </summary>
    public ConnectionCaptureAnalysis? Analyze(IArchiveReader reader, int connectionId, ConnectionInfo? connection = null)
    {
        connection ??= reader.ReadConnection(connectionId);
        var key = CacheKey(reader, connectionId);

        if (key == null)
            return Load(reader, connectionId, connection);

        // Only the factory delegate inside the Lazy decodes the capture, so adding an entry is
        // cheap, and Load runs when Value is first read.
        var lazy = _cache.GetOrAdd(key, _ => new Lazy<ConnectionCaptureAnalysis>(
            () => Load(reader, connectionId, connection)));

        // Bound memory: keep a safety valve on the cache size.
        if (_cache.Count > 512)
            _cache.Clear();

        try
        {
            // Lazy in its default thread-safe mode keeps a thrown exception and throws it again on
            // every later read of Value, so a failed entry has to be taken out.
            return lazy.Value;
        }
        catch
        {
            // The key-and-value overload removes the entry only if it still maps to this same
            // Lazy, so a newer entry added by another caller after a clear is kept.
            _cache.TryRemove(new KeyValuePair<string, Lazy<ConnectionCaptureAnalysis>>(key, lazy));
            throw;
        }
    }

    /// <summary>
    /// Runs the whole pipeline: frames are decoded, packets sorted, the TCP flow analysed, then
    /// TLS, whose inputs (client endpoint, first packet time) come from the flow result.
    /// </summary>
    private ConnectionCaptureAnalysis? Load(IArchiveReader reader, int connectionId, ConnectionInfo connection)
    {
        using var stream = reader.GetRawCaptureStream(connectionId);
        if (stream == null)
            return null;

        // The size argument is 512 × 1024 × 1024 = 536,870,912 bytes.
        var capture = PcapngReader.FromStream(stream, 512 * 1024 * 1024);
        var frames = capture.ReadAllFrames();

        var packets = new List<TcpPacket>(frames.Count);
        var nonTcp = 0;

        foreach (var frame in frames)
        {
            // Any frame that decodes to null is counted as non-TCP instead of being dropped
            // without a trace.
            var decoded = PacketDecoder.Decode(frame);

            if (decoded == null)
                nonTcp++;
            else
                packets.Add(decoded);
        }

        // The frame number breaks ties between equal timestamps, so packets captured in the same
        // tick keep a fixed order even though List.Sort is not stable.
        packets.Sort(static (a, b) =>
        {
            var byTime = a.TimestampUtc.CompareTo(b.TimestampUtc);
            return byTime != 0 ? byTime : a.FrameNumber.CompareTo(b.FrameNumber);
        });

        // Direction of TCP packets is anchored on the connection's local endpoint.
        var clientBind = connection?.LocalAddress != null && IPAddress.TryParse(connection.LocalAddress, out var parsedLocal)
            ? parsedLocal
            : (IPAddress?) null;

        var flow = _flowAnalyzer.Analyze(packets, nonTcp, clientBind, connection?.LocalPort);

        IPEndPoint? client = null;

        // The client endpoint comes from the flow result as text and is parsed back into an
        // IPEndPoint, which the TLS analysis and the per-packet direction tests need.
        if (flow.ClientEndpoint is { } clientText)
            client = IPEndPoint.Parse(clientText);

        // Because && binds tighter than ||, the key stream is opened only when the capture itself
        // has no TLS key log. Any key stream it returns is disposed at once by the helper, which
        // returns true, so a non-null stream counts as keys being available.
        var hasKeys = capture.HasTlsKeyLog || reader.GetRawCaptureKeyStream(connectionId) is { } keyStream && Dispose(keyStream);

        TlsAnalysis tls;

        // With no client endpoint or no first packet time there is nothing to anchor TLS direction
        // or timing, so a placeholder result is built that still reports whether keys exist.
        if (client == null || flow.FirstPacketUtc == null)
        {
            tls = new TlsAnalysis { Detected = false, Note = "no packets", KeyLogAvailable = hasKeys };
        }
        else
        {
            tls = _tlsAnalyzer.Analyze(packets, client, flow.FirstPacketUtc.Value, hasKeys);
        }

        return new ConnectionCaptureAnalysis
        {
            ConnectionId = connectionId,
            Packets = packets,
            Client = client,
            FrameCount = frames.Count,
            NonTcpFrames = nonTcp,
            CaptureTruncated = capture.Truncated,
            CaptureApplication = capture.Application,
            CaptureOs = capture.OperatingSystem,
            KeyLogAvailable = hasKeys,
            Flow = flow,
            Tls = tls
        };
    }

    /// <summary>
    /// Disposes the stream and returns true, so disposal can sit inside the boolean expression that
    /// computes hasKeys.
    /// </summary>
    private static bool Dispose(Stream stream)
    {
        stream.Dispose();
        return true;
    }

    /// <summary>Cache key based on the file's identity, so a still-recording capture is refreshed.</summary>
    private static string? CacheKey(IArchiveReader reader, int connectionId)
    {
        // Only directory archives have a file whose length and write time can be checked, so every
        // other reader gets no key and no caching.
        if (reader is not DirectoryArchiveReader dir)
            return null;

        var file= new FileInfo(Path.Combine(dir.BaseDirectory, "captures", $"{connectionId}.pcapng"));

        if (!file.Exists)
            return null;

        // Length and last-write ticks are part of the key, so a capture that grows from 10,000 to
        // 12,000 bytes gets a new key and is analysed again. The entry for the old key stays until
        // the cache is cleared.
        return $"{dir.BaseDirectory}|{connectionId}|{file.Length}|{file.LastWriteTimeUtc.Ticks}";
    }

    /// <summary>
    /// Minimal packet filter: tokens AND-ed together.
    /// dir:in|dir:out, syn, fin, rst, psh, ack-only, data, retrans, dupack, zerowin, anomaly,
    /// len&gt;N (also &lt; &gt;= ), t&gt;1.5s, t&lt;500ms, frame&gt;=N.
    /// </summary>
    public PacketPage GetPackets(ConnectionCaptureAnalysis analysis, int from, int limit, string? filter)
    {
        var client = analysis.Client;
        // Packet times are shown in milliseconds from the first packet; if the flow has no first
        // packet, DateTime.MinValue is used as the origin.
        var origin = analysis.Flow.FirstPacketUtc ?? DateTime.MinValue;

        // An unknown filter term throws here, before any packet is scanned.
        var predicates = ParseFilter(filter, analysis);

        // Index anomalies per frame for display and retrans/dupack/zerowin filters.
        var notes = analysis.Flow.Events
            .Where(static e => e.Kind != TcpEventKind.IdleGap)
            .GroupBy(static e => e.FrameNumber)
            .ToDictionary(static g => g.Key, static g => string.Join("; ", g.Select(static e => e.Kind.ToString())));

        // Relative seq/ack per direction, using each side's initial sequence number (seen on SYN).
        uint? clientIsn = null, serverIsn = null;

        // Only the first SYN seen in each direction sets that side's initial sequence number. When
        // the client is unknown, every SYN is treated as coming from the server.
        foreach (var p in analysis.Packets)
        {
            if (!p.Has(TcpFlags.Syn)) continue;

            if (client != null && TcpFlowAnalyzer.IsFrom(p, client)) clientIsn ??= p.SequenceNumber;
            else serverIsn ??= p.SequenceNumber;
        }

        var rows = new List<PacketRow>();
        var matched = 0;

        // Out-of-range requests are clamped instead of rejected: a limit of 0 becomes 1, 10,000
        // becomes 500, and a negative offset becomes 0.
        limit = Math.Clamp(limit, 1, 500);
        from = Math.Max(0, from);

        foreach (var packet in analysis.Packets)
        {
            var outbound = client != null && TcpFlowAnalyzer.IsFrom(packet, client);
            notes.TryGetValue(packet.FrameNumber, out var note);
            var atMs = (packet.TimestampUtc - origin).TotalMilliseconds;

            // An empty predicate list lets every packet through, since All on an empty sequence is
            // true.
            var match = predicates.All(p => p(packet, outbound, atMs, note));

            if (!match)
                continue;

            matched++;

            // Matches are still counted after the page is full, so Matched is the total for the
            // whole filter. Example: from=10, limit=5, 30 matches gives rows for matches 11 to 15
            // and Matched=30.
            if (matched <= from || rows.Count >= limit)
                continue;

            // Seq is made relative to the sender's initial sequence number and Ack to the
            // receiver's, since an acknowledgment counts bytes sent by the other side.
            var fromIsn = outbound ? clientIsn : serverIsn;
            var toIsn = outbound ? serverIsn : clientIsn;

            // uint subtraction wraps modulo 2^32, so a sequence number that wrapped stays correct:
            // initial 4294967000 and current 100 give 396.
            rows.Add(new PacketRow
            {
                Frame = packet.FrameNumber,
                AtMs = Math.Round(atMs, 3),
                Dir = outbound ? "out" : "in",
                Flags = packet.FlagString(),
                Seq = fromIsn == null ? packet.SequenceNumber : packet.SequenceNumber - fromIsn.Value,
                Ack = toIsn == null ? packet.AcknowledgmentNumber : packet.AcknowledgmentNumber - toIsn.Value,
                Len = packet.PayloadLength,
                Window = packet.Window,
                Note = note
            });
        }

        // Continuing the example, 30 > 10 + 5, so HasMore is true and NextFrom is 15.
        var hasMore = matched > from + rows.Count;

        return new PacketPage
        {
            ConnectionId = analysis.ConnectionId,
            TotalPackets = analysis.Packets.Count,
            Matched = matched,
            From = from,
            Packets = rows,
            HasMore = hasMore,
            NextFrom = hasMore ? from + rows.Count : null,
            Hint = hasMore ? $"More packets: call again with from={from + rows.Count}." : null
        };
    }

    private static List<PacketPredicate> ParseFilter(string? filter, ConnectionCaptureAnalysis analysis)
    {
        var predicates = new List<PacketPredicate>();

        if (string.IsNullOrWhiteSpace(filter))
            return predicates;

        // Terms are split on spaces only, so a comparison must be written without spaces inside
        // it, such as len>100.
        var terms = filter.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        foreach (var term in terms)
        {
            // Matching ignores case, but the error message quotes the term as the caller wrote it.
            var t = term.ToLowerInvariant();

            switch (t)
            {
                case "dir:in" or "in":
                    predicates.Add((_, outbound, _, _) => !outbound);
                    continue;
                case "dir:out" or "out":
                    predicates.Add((_, outbound, _, _) => outbound);
                    continue;
                case "syn":
                    predicates.Add((p, _, _, _) => p.Has(TcpFlags.Syn));
                    continue;
                case "fin":
                    predicates.Add((p, _, _, _) => p.Has(TcpFlags.Fin));
                    continue;
                case "rst":
                    predicates.Add((p, _, _, _) => p.Has(TcpFlags.Rst));
                    continue;
                case "psh":
                    predicates.Add((p, _, _, _) => p.Has(TcpFlags.Psh));
                    continue;
                case "ack-only":
                    predicates.Add((p, _, _, _) => p.IsPureAck);
                    continue;
                case "data":
                    predicates.Add((p, _, _, _) => p.PayloadLength > 0);
                    continue;
                case "retrans":
                    predicates.Add((_, _, _, note) => note != null && note.Contains("Retransmission"));
                    continue;
                case "dupack":
                    predicates.Add((_, _, _, note) => note != null && note.Contains("DuplicateAck"));
                    continue;
                case "zerowin":
                    predicates.Add((_, _, _, note) => note != null && note.Contains("ZeroWindow"));
                    continue;
                case "anomaly":
                    predicates.Add((_, _, _, note) => note != null);
                    continue;
            }

            // Comparisons are tried only after every keyword has failed to match, and in the order
            // len, frame, t.
            if (TryParseComparison(t, "len", out var lenOp, out var lenValue))
            {
                predicates.Add((p, _, _, _) => Compare(p.PayloadLength, lenOp, lenValue));
                continue;
            }

            if (TryParseComparison(t, "frame", out var frameOp, out var frameValue))
            {
                predicates.Add((p, _, _, _) => Compare(p.FrameNumber, frameOp, frameValue));
                continue;
            }

            if (TryParseComparison(t, "t", out var timeOp, out var timeValue))
            {
                predicates.Add((_, _, atMs, _) => Compare(atMs, timeOp, timeValue));
                continue;
            }

            throw new ArgumentException($"Unknown packet filter term '{term}'. Use: dir:in|out, syn, fin, rst, psh, ack-only, data, retrans, dupack, zerowin, anomaly, len>N, t>1.5s, t<500ms, frame>=N.");
        }

        return predicates;
    }

    /// <summary>
    /// Reads field, operator and number from a term; a field prefix or number that does not match
    /// returns false, so the caller moves on to the next field or throws.
    /// </summary>
    private static bool TryParseComparison(string term, string field, out string op, out double value)
    {
        op = "";
        value = 0;

        if (!term.StartsWith(field, StringComparison.Ordinal))
            return false;

        var rest = term[field.Length..];

        // Two-character operators are tried first so that len>=5 is not read as ">" followed by
        // "=5", and "==" is tried before "=".
        foreach (var candidate in new[] { ">=", "<=", "==", "=", ">", "<" })
        {
            if (!rest.StartsWith(candidate, StringComparison.Ordinal))
                continue;

            var number = rest[candidate.Length..];
            var multiplier = 1.0;

            // "ms" is checked before "s" because "ms" also ends in "s": t<500ms gives 500 and
            // t>1.5s gives 1500. The suffixes are accepted for any field, so len>2s compares
            // against 2000.
            if (number.EndsWith("ms", StringComparison.Ordinal))
                number = number[..^2];
            else if (number.EndsWith("s", StringComparison.Ordinal))
            {
                number = number[..^1];
                multiplier = 1000;
            }

            if (!double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
                return false;

            // A single "=" is stored as "==", which falls into the equality branch of Compare.
            op = candidate == "=" ? "==" : candidate;
            value = parsed * multiplier;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Any operator not listed, in practice "==", is an equality test with a tolerance of 0.0001,
    /// so a time entered as t=12.5 matches 12.50004.
    /// </summary>
    private static bool Compare(double actual, string op, double expected)
        => op switch
        {
            ">" => actual > expected,
            ">=" => actual >= expected,
            "<" => actual < expected,
            "<=" => actual <= expected,
            _ => Math.Abs(actual - expected) < 0.0001
        };

    /// <summary>
    /// Host-level transport aggregate over the first <paramref name="maxConnections"/>
    /// connections that have a capture. The response says so instead of silently truncating.
    /// </summary>
    public SessionCaptureReport BuildSessionReport(
        IArchiveReader reader,
        IReadOnlyList<ConnectionInfo> connections,
        Func<int, int> requestCountForConnection,
        int maxConnections)
    {
        // The capture total is counted before the cut so the hint can say how many were skipped;
        // sorting by Id makes the set kept by the cut the same on every call.
        var withCapture = connections
            .Where(c => reader.HasCapture(c.Id))
            .OrderBy(static c => c.Id)
            .ToList();

        // A requested maximum of 0 analyses one connection; above 2000 it is capped at 2000.
        var analyzed = withCapture.Take(Math.Clamp(maxConnections, 1, 2000)).ToList();

        var briefs = new List<ConnectionCaptureBrief>();

        var hosts = new Dictionary<string, (HostCaptureSummary Summary, List<double> Rtts, HashSet<string> Tls, HashSet<string> Alpn)>(
            StringComparer.OrdinalIgnoreCase);

        var allRtts = new List<double>();

        var totalPackets = 0;
        var totalRetrans = 0;
        var resets = 0;
        var zeroWindows = 0;
        var healthy = 0;
        var degraded = 0;
        var failed = 0;

        foreach (var connection in analyzed)
        {
            ConnectionCaptureAnalysis? analysis;

            try
            {
                analysis = Analyze(reader, connection.Id, connection);
            }
            catch
            {
                // A connection whose analysis throws is counted as failed, while one whose capture
                // stream is null is skipped without being counted.
                failed++;
                continue;
            }

            if (analysis == null)
                continue;

            var flow = analysis.Flow;
            // Hosts are grouped by authority host name, else by server endpoint text, else "?",
            // and the grouping ignores case.
            var host = connection.Authority?.HostName ?? flow.ServerEndpoint ?? "?";
            var requests = requestCountForConnection(connection.Id);
            var retrans = flow.Outbound.Retransmissions + flow.Inbound.Retransmissions;
            var zeros = flow.Outbound.ZeroWindowEvents + flow.Inbound.ZeroWindowEvents;

            totalPackets += flow.TotalPackets;
            totalRetrans += retrans;
            zeroWindows += zeros;

            if (flow.ResetSeen) resets++;
            // Only "healthy" and "degraded" are counted; any other health value adds to neither
            // total.
            if (flow.Health == "healthy") healthy++;
            else if (flow.Health == "degraded") degraded++;

            if (flow.HandshakeRttMs is { } rtt)
                allRtts.Add(rtt);

            briefs.Add(new ConnectionCaptureBrief
            {
                ConnectionId = connection.Id,
                Host = host,
                Requests = requests,
                Packets = flow.TotalPackets,
                HandshakeRttMs = flow.HandshakeRttMs == null ? null : Math.Round(flow.HandshakeRttMs.Value, 1),
                Retransmissions = retrans,
                MissingSegments = flow.Inbound.MissingSegments + flow.Outbound.MissingSegments,
                ZeroWindows = zeros,
                Reset = flow.ResetSeen,
                TlsVersion = analysis.Tls.NegotiatedVersion,
                Health = flow.Health,
                TopFinding = flow.Findings.FirstOrDefault()
            });

            if (!hosts.TryGetValue(host, out var entry))
            {
                entry = (new HostCaptureSummary { Host = host }, [], [], []);
                hosts[host] = entry;
            }

            entry.Summary.Connections++;
            entry.Summary.Requests += requests;
            entry.Summary.Retransmissions += retrans;
            entry.Summary.ZeroWindows += zeros;

            if (flow.ResetSeen) entry.Summary.Resets++;

            if (flow.HandshakeRttMs is { } hostRtt)
                entry.Rtts.Add(hostRtt);

            if (analysis.Tls.NegotiatedVersion is { } version)
                entry.Tls.Add(version);

            // The ALPN seen in the capture wins; the connection's TLS info is used only when the
            // capture has none, and empty strings are ignored.
            if ((analysis.Tls.SelectedAlpn ?? connection.SslInfo?.NegotiatedApplicationProtocol) is { Length: > 0 } alpn)
                entry.Alpn.Add(alpn);
        }

        var hostSummaries = hosts.Values
            .Select(h =>
            {
                // The list is sorted here before the percentile call and before taking the last
                // element as the maximum.
                h.Rtts.Sort();
                h.Summary.HandshakeRttMedianMs = h.Rtts.Count == 0 ? null : Math.Round(TcpFlowAnalyzer.Percentile(h.Rtts, 0.5), 1);
                h.Summary.HandshakeRttMaxMs = h.Rtts.Count == 0 ? null : Math.Round(h.Rtts[^1], 1);
                h.Summary.TlsVersions = h.Tls.Count == 0 ? null : string.Join(",", h.Tls.OrderBy(static v => v));
                h.Summary.Alpn = h.Alpn.Count == 0 ? null : string.Join(",", h.Alpn.OrderBy(static v => v));
                return h.Summary;
            })
            .OrderByDescending(static h => h.Retransmissions + h.Resets * 5 + h.ZeroWindows)
            .ThenByDescending(static h => h.HandshakeRttMedianMs ?? 0)
            .ToList();

        allRtts.Sort();

        var findings = new List<string>();

        if (totalRetrans > 0)
            findings.Add($"{totalRetrans} retransmission(s) across {briefs.Count(static b => b.Retransmissions > 0)} connection(s)");

        if (resets > 0)
            findings.Add($"{resets} connection(s) ended with a TCP reset");

        if (zeroWindows > 0)
            findings.Add($"{zeroWindows} zero-window event(s): receive buffers filled up");

        // A host with no RTT median is left out, because comparing a null nullable double with >
        // gives false.
        var slow = hostSummaries.Where(static h => h.HandshakeRttMedianMs > 150).Select(static h => $"{h.Host} ({h.HandshakeRttMedianMs:F0} ms)").ToList();

        if (slow.Count > 0)
            findings.Add($"high handshake round trip to: {string.Join(", ", slow.Take(5))}");

        // Versions are checked by substring inside the comma-joined list, so a host that
        // negotiated both 1.1 and 1.3 is still listed.
        var legacyTls = hostSummaries.Where(static h => h.TlsVersions != null && (h.TlsVersions.Contains("1.0") || h.TlsVersions.Contains("1.1"))).Select(static h => h.Host).ToList();

        if (legacyTls.Count > 0)
            findings.Add($"legacy TLS negotiated with: {string.Join(", ", legacyTls.Take(5))}");

        if (failed > 0)
            findings.Add($"{failed} captured connection(s) could not be analyzed");

        // The all-clear finding appears only when at least one connection was analysed, so an
        // empty report gets no findings at all.
        if (findings.Count == 0 && briefs.Count > 0)
            findings.Add("no transport-level anomaly found");

        // Only the top 25 hosts and the worst 10 connections are returned. Connections score 3 ×
        // retransmissions + missing segments + 2 × zero windows, plus 5 for a reset: 2
        // retransmissions, 1 missing segment and a reset score 12.
        return new SessionCaptureReport
        {
            ConnectionsWithCapture = withCapture.Count,
            ConnectionsAnalyzed = briefs.Count,
            ConnectionsHealthy = healthy,
            ConnectionsDegraded = degraded,
            TotalPackets = totalPackets,
            TotalRetransmissions = totalRetrans,
            TotalResets = resets,
            TotalZeroWindows = zeroWindows,
            HandshakeRttMedianMs = allRtts.Count == 0 ? null : Math.Round(TcpFlowAnalyzer.Percentile(allRtts, 0.5), 1),
            HandshakeRttP95Ms = allRtts.Count == 0 ? null : Math.Round(TcpFlowAnalyzer.Percentile(allRtts, 0.95), 1),
            Hosts = hostSummaries.Take(25).ToList(),
            WorstConnections = briefs
                .OrderByDescending(static b => b.Retransmissions * 3 + b.MissingSegments + (b.Reset ? 5 : 0) + b.ZeroWindows * 2)
                .ThenByDescending(static b => b.HandshakeRttMs ?? 0)
                .Take(10)
                .ToList(),
            Findings = findings,
            Hint = withCapture.Count > analyzed.Count
                ? $"Only the first {analyzed.Count} of {withCapture.Count} captured connections were analyzed; raise max_connections to cover more."
                : withCapture.Count == 0
                    ? "No connection has a raw capture. Enable raw packet capture in Settings > Capture and record traffic."
                    : null
        };
    }

    /// <summary>
    /// One filter test over a packet, its direction relative to the client, its time in
    /// milliseconds from the first packet, and its joined anomaly note or null.
    /// </summary>
    private delegate bool PacketPredicate(TcpPacket packet, bool outbound, double atMs, string? note);
}
