/*
 * Exposes raw packet-capture analysis of recorded connections as read-only MCP tools. Tools that
 * take a connection id go through Load, which gets the archive reader from the query, checks that
 * the connection has a capture, runs the analysis on a thread-pool thread and turns failures into
 * McpException messages. Their results are either anonymous projections of the analysis or service
 * result types returned as they are. Exchange-based tools first map an exchange to a connection
 * through ResolveConnection. That method uses the stored id when it is non-zero and otherwise asks
 * the resolver to infer one from capture timing.
 */
using System.ComponentModel;
using Draretix.Desktop.Mcp.Query;
using Draretix.Desktop.Services;
using Draretix.Desktop.Services.Models;
using Draretix.Desktop.Services.Pcap.Analysis;
using Draretix.Readers;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace Draretix.Desktop.Mcp.Tools;

/// <summary>
/// Holds only static tool methods. Parameters of service types such as ExchangeQuery,
/// PcapAnalysisService and CaptureConnectionResolver are supplied by the host, while the remaining
/// parameters (ids, limits, filters) are the arguments the client passes.
/// </summary>
[McpServerToolType]
public sealed class PcapTools
{
    /// <summary>
    /// Merges three sources into one snapshot: the TCP flow analysis, the TLS handshake seen on the
    /// wire and the proxy's own connection record. Rarely non-zero counters and flags are reported
    /// as null instead of zero or false.
    /// </summary>
    [McpServerTool(
        Name = "draretix_pcap_connection_summary",
        Title = "Raw capture summary for a connection", ReadOnly = true, Idempotent = true)]
    [Description(
        "Transport-level summary of one connection from its raw packet capture: endpoints, packet and byte "
        + "counts per direction, TCP handshake round trip and options (MSS, window scaling, SACK), "
        + "retransmissions, gaps, zero-window stalls, close attribution, TLS version/cipher/ALPN/SNI, handshake "
        + "timing, and a health verdict with findings. Start here before draretix_pcap_tcp_health / "
        + "draretix_pcap_tls_timeline.")]
    public static async Task<object> ConnectionSummary(
        ExchangeQuery query, PcapAnalysisService pcap,
        [Description("Connection id (see connectionId on exchanges, or draretix_get_connection).")]
        int connection_id)
    {
        // Load throws when the connection is unknown or has no capture, so from here on analysis
        // and its Flow and Tls parts can be used without null checks.
        var (reader, analysis) = await Load(query, pcap, connection_id);
        var flow = analysis.Flow;
        var tls = analysis.Tls;
        // The connection record can still be null even though a capture exists. Host and the ALPN
        // fallback therefore go through null-conditional access.
        var connection = reader.ReadConnection(connection_id);

        // Duration is rounded to 0.1 ms and handshake RTT to 0.01 ms, so an RTT of 12.3456 becomes
        // 12.35. nonTcpFrames is null when zero, and truncated is either true or null. SACK and
        // timestamps count as on only when both directions advertised them, while ECN is read from
        // the inbound side alone. Findings list the flow findings first, then the TLS ones.
        return new
        {
            connectionId = connection_id,
            host = connection?.Authority?.HostName,
            clientEndpoint = flow.ClientEndpoint,
            serverEndpoint = flow.ServerEndpoint,
            capture = new { packets = flow.TotalPackets, nonTcpFrames = analysis.NonTcpFrames > 0 ? (int?)analysis.NonTcpFrames : null, durationMs = Math.Round(flow.DurationMs, 1), firstPacketUtc = flow.FirstPacketUtc, truncated = analysis.CaptureTruncated ? (bool?)true : null, keyLogAvailable = analysis.KeyLogAvailable, application = analysis.CaptureApplication },
            health = flow.Health,
            findings = flow.Findings.Concat(tls.Findings).ToList(),
            tcp = new
            {
                handshakeCaptured = flow.HandshakeCaptured,
                handshakeRttMs = flow.HandshakeRttMs is { } rtt ? Math.Round(rtt, 2) : (double?)null,
                outboundMss = flow.Outbound.MaximumSegmentSize, inboundMss = flow.Inbound.MaximumSegmentSize,
                outboundWindowScale = flow.Outbound.WindowScaleShift, inboundWindowScale = flow.Inbound.WindowScaleShift,
                sackPermitted = flow.Outbound.SackPermitted && flow.Inbound.SackPermitted,
                timestamps = flow.Outbound.TimestampsEnabled && flow.Inbound.TimestampsEnabled,
                ecn = flow.Inbound.EcnNegotiated,
                serverInitialTtl = flow.ServerTtl
            },
            outbound = Direction(flow.Outbound),
            inbound = Direction(flow.Inbound),
            dataPathRtt = flow.DataRtt.Samples == 0 ? null : flow.DataRtt,
            close = flow.CloseSummary,
            tls = tls.Detected
                ? (object)new
                {
                    // ALPN prefers the value parsed from the wire and falls back to the recorded
                    // negotiated protocol, with an empty string turned into null.
                    // helloRetryRequest is true or null. handshakeBytes adds the client and server
                    // handshake byte counts. The object cast lets the two differently shaped
                    // anonymous types share one conditional.
                    detected = true,
                    version = tls.NegotiatedVersion,
                    cipherSuite = tls.SelectedCipherSuite,
                    alpn = tls.SelectedAlpn ?? NullIfEmpty(connection?.SslInfo?.NegotiatedApplicationProtocol),
                    serverName = tls.ServerName,
                    keyExchangeGroup = tls.SelectedGroup,
                    resumed = tls.Resumed,
                    helloRetryRequest = tls.HelloRetryRequest ? (bool?)true : null,
                    clientHelloAtMs = tls.ClientHelloAtMs,
                    serverHelloRttMs = tls.ServerHelloRttMs,
                    handshakeDurationMs = tls.HandshakeDurationMs,
                    firstResponseByteMs = tls.FirstResponseByteMs,
                    handshakeBytes = tls.ClientHandshakeBytes + tls.ServerHandshakeBytes
                }
                : new { detected = false, note = tls.Note },
            followUp = "draretix_pcap_tcp_health for the event list, draretix_pcap_tls_timeline for the "
                       + "handshake, draretix_pcap_packets for raw segments, draretix_pcap_correlate_exchange to "
                       + "attribute an exchange's latency."
        };
    }

    /// <summary>
    /// Returns the flow's per-direction counters, throughput and a capped event list. It needs only
    /// the analysis, not the connection record.
    /// </summary>
    [McpServerTool(
        Name = "draretix_pcap_tcp_health",
        Title = "TCP health events for a connection", ReadOnly = true, Idempotent = true)]
    [Description(
        "Detailed TCP analysis of a captured connection: per-direction counters (retransmissions, fast "
        + "retransmissions, out-of-order, missing segments, duplicate acks, zero window, window full, "
        + "keep-alives), RTT statistics measured on data acks, throughput over time, and the timed list of "
        + "anomaly events with frame numbers (open them with draretix_pcap_packets).")]
    public static async Task<object> TcpHealth(
        ExchangeQuery query, PcapAnalysisService pcap,
        [Description("Connection id.")] int connection_id,
        [Description("Maximum events to return (most recent are dropped). Default 60.")]
        int max_events = 60)
    {
        var (_, analysis) = await Load(query, pcap, connection_id);
        var flow = analysis.Flow;

        // max_events is clamped to 1..400, so 0 becomes 1 and 1000 becomes 400. Take keeps the
        // first events in the list's order. Any direction other than Outbound is labelled "in",
        // and times are rounded to three decimals of a millisecond.
        var events = flow.Events.Take(Math.Clamp(max_events, 1, 400)).Select(e => new
        {
            kind = e.Kind,
            direction = e.Direction == FlowDirection.Outbound ? "out" : "in",
            atMs = Math.Round(e.AtMs, 3),
            frame = e.FrameNumber,
            detail = e.Detail
        }).ToList();

        // eventsOmitted is null when nothing was cut. For example, 500 events with max_events 60
        // give 60 events and eventsOmitted 440.
        return new
        {
            connectionId = connection_id,
            health = flow.Health,
            findings = flow.Findings,
            durationMs = Math.Round(flow.DurationMs, 1),
            handshakeRttMs = flow.HandshakeRttMs is { } rtt ? Math.Round(rtt, 2) : (double?)null,
            dataPathRttMs = flow.DataRtt.Samples == 0 ? null : flow.DataRtt,
            outbound = Direction(flow.Outbound),
            inbound = Direction(flow.Inbound),
            close = flow.CloseSummary,
            throughput = flow.Throughput,
            events,
            eventsOmitted = flow.Events.Count > events.Count ? flow.Events.Count - events.Count : (int?)null
        };
    }

    /// <summary>
    /// Pairs the wire-level handshake analysis, returned whole, with the SSL details the proxy
    /// recorded for the connection. negotiated is null when there is no connection record or it has
    /// no SslInfo.
    /// </summary>
    [McpServerTool(
        Name = "draretix_pcap_tls_timeline",
        Title = "TLS handshake timeline for a connection", ReadOnly = true, Idempotent = true)]
    [Description(
        "TLS handshake as seen on the wire (no decryption): ClientHello (SNI, ALPN offered, versions, cipher "
        + "count, key shares, PSK/0-RTT), ServerHello (negotiated version, cipher, group, resumption, "
        + "HelloRetryRequest), certificate size (TLS 1.2), alerts, timing of each message relative to the first "
        + "packet, handshake byte volume, and the first application data in each direction.")]
    public static async Task<object> TlsTimeline(
        ExchangeQuery query, PcapAnalysisService pcap,
        [Description("Connection id.")] int connection_id)
    {
        var (reader, analysis) = await Load(query, pcap, connection_id);
        var connection = reader.ReadConnection(connection_id);
        var ssl = connection?.SslInfo;

        // SslProtocol is sent through ToString, so the client sees the enum member name rather
        // than its numeric value.
        return new
        {
            connectionId = connection_id,
            handshake = analysis.Tls,
            negotiated = ssl is null
                ? null
                : new
                {
                    protocol = ssl.SslProtocol.ToString(),
                    applicationProtocol = ssl.NegotiatedApplicationProtocol,
                    serverCertificateSubject = ssl.RemoteCertificateSubject,
                    serverCertificateIssuer = ssl.RemoteCertificateIssuer,
                    serverCertificateNotAfter = ssl.RemoteCertificateNotAfter
                }
        };
    }

    /// <summary>
    /// Paging and filter parsing happen inside PcapAnalysisService.GetPackets. This method only
    /// loads the analysis and adapts errors.
    /// </summary>
    [McpServerTool(
        Name = "draretix_pcap_packets",
        Title = "List captured packets of a connection", ReadOnly = true, Idempotent = true)]
    [Description(
        "Windowed list of TCP segments of a captured connection with relative time, direction, flags, relative "
        + "seq/ack, payload length, window and analysis notes. filter is a space-separated list of terms (all "
        + "must match): dir:in|out, syn, fin, rst, psh, ack-only, data, retrans, dupack, zerowin, anomaly, "
        + "len>N, t>1.5s, t<500ms, frame>=N.")]
    public static async Task<PacketPage> Packets(
        ExchangeQuery query, PcapAnalysisService pcap,
        [Description("Connection id.")] int connection_id,
        [Description("Skip this many matching packets. Default 0.")] int from = 0,
        [Description("Page size, 1-500. Default 50.")] int limit = 50,
        [Description("Filter expression, e.g. 'anomaly', 'dir:in data', 't>1s len>0'.")] string? filter = null)
    {
        // Load runs outside the try block, so its own McpExceptions reach the client unchanged.
        var (_, analysis) = await Load(query, pcap, connection_id);
        // Only an ArgumentException from GetPackets is rewrapped, keeping its message, so a bad
        // filter or page argument comes back as a tool error. Any other exception propagates as it
        // is.
        try
        {
            return pcap.GetPackets(analysis, from, limit, filter);
        }
        catch (ArgumentException exception)
        {
            throw new McpException(exception.Message);
        }
    }

    /// <summary>
    /// Resolves the exchange's connection, even one inferred from timing, loads that connection's
    /// capture and lets ExchangeWireCorrelator attribute the latency.
    /// </summary>
    [McpServerTool(
        Name = "draretix_pcap_correlate_exchange",
        Title = "Explain an exchange's latency from the wire", ReadOnly = true, Idempotent = true)]
    [Description(
        "Aligns one exchange's proxy timings (request sent, first response byte, response end) with the packets of "
        + "its connection and says where the time went: network round trip, packet loss / retransmissions, server "
        + "think time, receive-window stalls, or head-of-line blocking on a shared connection. Returns per-phase "
        + "wire counters, the verdict and the evidence.")]
    public static async Task<ExchangeWireAnalysis> CorrelateExchange(
        ExchangeQuery query, PcapAnalysisService pcap, CaptureConnectionResolver resolver,
        [Description("Exchange id.")] int exchange_id)
    {
        // The reader is fetched once and handed to Load, so exchange lookup, resolution and packet
        // analysis all use the same reader instance.
        var reader = await query.GetReader();
        var exchange = reader.ReadExchange(exchange_id)
                       ?? throw new McpException($"Exchange {exchange_id} not found in the current session.");
        var trunk = await query.GetTrunkState();
        var resolved = await ResolveConnection(reader, trunk, resolver, exchange);
        var (_, analysis) = await Load(query, pcap, resolved.ConnectionId, reader);

        // Every trunk exchange recorded on the resolved connection is passed along, so the
        // correlator can weigh other requests sharing that connection.
        var sameConnection = trunk.Exchanges
                                  .Where(e => e.ExchangeInfo.ConnectionId == resolved.ConnectionId)
                                  .Select(e => e.ExchangeInfo.Original)
                                  .ToList();

        var result = ExchangeWireCorrelator.Correlate(analysis, exchange, sameConnection);

        // With a recorded connection id the correlator's result is returned untouched. With an
        // inferred one, the resolver's note is put in front of the correlator's note in a
        // non-destructive copy, joined by a space, or used alone when the correlator gave none.
        if (!resolved.Inferred)
            return result;

        return result with
        {
            Note = result.Note is null ? resolved.Note : string.Concat(resolved.Note, " ", result.Note)
        };
    }

    /// <summary>
    /// Does not call Load. A non-zero stored id is returned without checking that a capture exists
    /// for it, and only the inferred path looks at captures.
    /// </summary>
    [McpServerTool(
        Name = "draretix_pcap_find_connection",
        Title = "Find the captured connection of an exchange", ReadOnly = true, Idempotent = true)]
    [Description(
        "Returns the connection id carrying an exchange so its raw capture can be opened with the other "
        + "draretix_pcap_* tools. Exchanges that never got a response may be stored with connectionId 0; in that "
        + "case the tool looks at the captured connections of the same host that were open when the proxy "
        + "received the request and picks the one whose packets show the request bytes being sent at that "
        + "instant. The result says whether the connection comes from the record (inferred=false) or from "
        + "capture timing (inferred=true).")]
    public static async Task<ResolvedConnection> FindConnection(
        ExchangeQuery query, CaptureConnectionResolver resolver,
        [Description("Exchange id.")] int exchange_id)
    {
        var reader = await query.GetReader();
        var exchange = reader.ReadExchange(exchange_id)
                       ?? throw new McpException($"Exchange {exchange_id} not found in the current session.");
        var trunk = await query.GetTrunkState();
        return await ResolveConnection(reader, trunk, resolver, exchange);
    }

    /// <summary>
    /// A non-zero stored id is used directly, with Inferred false and no note. For id 0 the
    /// resolver receives every trunk connection and the original info of every trunk exchange. It
    /// runs synchronously on a thread-pool thread, and a null result becomes an McpException that
    /// explains the missing id.
    /// </summary>
    private static async Task<ResolvedConnection> ResolveConnection(
        IArchiveReader reader, TrunkState trunk, CaptureConnectionResolver resolver, ExchangeInfo exchange)
    {
        if (exchange.ConnectionId != 0)
            return new ResolvedConnection(exchange.ConnectionId, false, null);

        var connections = trunk.Connections.Select(c => c.ConnectionInfo).ToList();
        var exchanges = trunk.Exchanges.Select(e => e.ExchangeInfo.Original).ToList();

        return await Task.Run(() => resolver.Resolve(reader, exchange, connections, exchanges))
               ?? throw new McpException(
                   $"Exchange {exchange.Id} has no connection id (the request was never sent upstream "
                   + "or the record predates the connection assignment) and no raw capture of the same "
                   + "host matches its timing.");
    }

    /// <summary>
    /// Builds counts of requests per connection from the trunk and leaves the per-connection
    /// analysis and aggregation to BuildSessionReport.
    /// </summary>
    [McpServerTool(
        Name = "draretix_pcap_session_report",
        Title = "Transport health report for the whole session", ReadOnly = true, Idempotent = true)]
    [Description(
        "Analyzes every captured connection of the session and aggregates: healthy vs degraded connections, "
        + "retransmissions, resets, zero windows, handshake round-trip percentiles, per-host table (median RTT, "
        + "losses, TLS versions, ALPN) and the worst connections to look at. Can take a few seconds on large "
        + "sessions.")]
    public static async Task<SessionCaptureReport> SessionReport(
        ExchangeQuery query, PcapAnalysisService pcap,
        [Description("Maximum connections to analyze (oldest first). Default 300.")]
        int max_connections = 300)
    {
        var reader = await query.GetReader();
        var trunk = await query.GetTrunkState();

        // Exchanges are grouped by their connection id, and those with id 0 form a group of their
        // own under key 0. For example, three exchanges on connection 7 give requestCounts[7] = 3.
        var requestCounts = trunk.Exchanges
                                 .GroupBy(e => e.ExchangeInfo.ConnectionId)
                                 .ToDictionary(g => g.Key, g => g.Count());

        var connections = trunk.Connections.Select(c => c.ConnectionInfo).ToList();

        // The lookup returns 0 for connections that carried no exchange. max_connections is passed
        // through without clamping, and the work runs on the thread pool.
        return await Task.Run(() => pcap.BuildSessionReport(
            reader, connections,
            id => requestCounts.TryGetValue(id, out var count) ? count : 0,
            max_connections));
    }

    /// <summary>
    /// Callers that already hold a reader pass it in so it is reused. Otherwise the method fetches
    /// one from the query.
    /// </summary>
    private static async Task<(IArchiveReader Reader, ConnectionCaptureAnalysis Analysis)> Load(
        ExchangeQuery query, PcapAnalysisService pcap, int connectionId, IArchiveReader? reader = null)
    {
        reader ??= await query.GetReader();

        // Without a capture, the connection record is checked to tell the client either that
        // capture was not enabled or that the connection id does not exist.
        if (!reader.HasCapture(connectionId))
        {
            throw new McpException(reader.ReadConnection(connectionId) is not null
                ? $"Connection {connectionId} has no raw packet capture. Raw capture must be enabled "
                  + "(Settings > Capture > Raw Packet Capture) before recording."
                : $"Connection {connectionId} not found in the current session.");
        }

        ConnectionCaptureAnalysis? analysis;

        // Analysis runs on the thread pool. Any exception from it is rewrapped with the connection
        // id and the original message, while a null result is reported separately as a capture
        // that could not be opened.
        try
        {
            analysis = await Task.Run(() => pcap.Analyze(reader, connectionId, null));
        }
        catch (Exception exception)
        {
            throw new McpException($"Could not analyze the capture of connection {connectionId}: {exception.Message}");
        }

        return (reader, analysis ?? throw new McpException($"Capture of connection {connectionId} could not be opened."));
    }

    /// <summary>
    /// Turns both null and an empty string into null, so the ALPN fallback is skipped when the
    /// recorded value is blank.
    /// </summary>
    private static string? NullIfEmpty(string? value) => string.IsNullOrEmpty(value) ? null : value;

    /// <summary>
    /// Shared by ConnectionSummary and TcpHealth, so both tools report directions in the same
    /// shape. Packet, payload, retransmission and window-size figures are always present. The other
    /// counters become null when zero, so 0 duplicate acks gives null and 4 gives 4.
    /// </summary>
    private static object Direction(TcpDirectionStats stats) => new
    {
        packets = stats.Packets,
        payloadSegments = stats.PayloadSegments,
        payloadBytes = stats.PayloadBytes,
        retransmissions = stats.Retransmissions,
        retransmittedBytes = stats.RetransmittedBytes > 0 ? (long?)stats.RetransmittedBytes : null,
        fastRetransmissions = stats.FastRetransmissions > 0 ? (int?)stats.FastRetransmissions : null,
        outOfOrder = stats.OutOfOrderSegments > 0 ? (int?)stats.OutOfOrderSegments : null,
        gapsDetected = stats.MissingSegments > 0 ? (int?)stats.MissingSegments : null,
        duplicateAcks = stats.DuplicateAcks > 0 ? (int?)stats.DuplicateAcks : null,
        zeroWindowEvents = stats.ZeroWindowEvents > 0 ? (int?)stats.ZeroWindowEvents : null,
        windowFullEvents = stats.WindowFullEvents > 0 ? (int?)stats.WindowFullEvents : null,
        keepAlives = stats.KeepAlives > 0 ? (int?)stats.KeepAlives : null,
        maxAdvertisedWindow = stats.MaxAdvertisedWindow,
        maxSegmentPayload = stats.MaxSegmentPayload
    };
}
