/*
 * Defines the result shapes that the status, list, summary, wait and detail tools hand back to the
 * model. SessionStatus describes the running session. ExchangeSummary is the compact row reused by
 * pages, summary reports and wait results, while ExchangeDetail with its BodyInfo is the full view
 * of one exchange. ExchangePage and WaitResult both work from exchange ids: a caller reads
 * MaxExchangeId, LastId or NextAfterId and passes it back as after_id to continue from that point.
 */
using System;
using System.Collections.Generic;

namespace Draretix.Desktop.Mcp.Models;

/// <summary>Result of the <c>get_status</c> tool: the state of the running Draretix session.</summary>
public sealed class SessionStatus
{
    /// <summary>
    /// Defaults to an empty string rather than null, as the other non-nullable text fields do, so
    /// it is empty rather than null when not set.
    /// </summary>
    public string DraretixVersion { get; init; } = "";

    public bool ProxyRunning { get; init; }

    public string? ProxyError { get; init; }

    /// <summary>Listening proxy endpoints, e.g. <c>127.0.0.1:44344</c>.</summary>
    public List<string> ProxyEndpoints { get; init; } = [];

    public bool CaptureOn { get; init; }

    /// <summary>SSL decryption state.</summary>
    public string SslDecryption { get; init; } = "";

    /// <summary>Raw packet capture state.</summary>
    public string RawPacketCapture { get; init; } = "";

    /// <summary>File currently loaded or last saved, or null for a blank session.</summary>
    public string? OpenFile { get; init; }

    /// <summary>True when the exchange archive holds captures that were not saved to disk.</summary>
    public bool Unsaved { get; init; }

    /// <summary>
    /// This is a count, not an id; the value to pass as after_id is MaxExchangeId.
    /// </summary>
    public int ExchangeCount { get; init; }

    /// <summary>Highest exchange id present, i.e. the id to pass to wait_for_exchange as after_id.</summary>
    public int MaxExchangeId { get; init; }

    public int ConnectionCount { get; init; }

    public int ErrorCount { get; init; }

    /// <summary>True when the desktop UI list is filtered.</summary>
    public bool UiFilterActive { get; init; }

    /// <summary>Number of exchanges currently shown in the UI list, or null when that filter is off.</summary>
    public int? UiVisibleExchangeCount { get; init; }

    public int ActiveRuleCount { get; init; }

    /// <summary>True when the control tier is enabled.</summary>
    public bool ControlToolsEnabled { get; init; }

    public string? Hint { get; init; }
}

/// <summary>Compact exchange representation returned by the paginated tools.</summary>
public sealed class ExchangeSummary
{
    public int Id { get; init; }

    public string Method { get; init; } = "";

    public string Url { get; init; } = "";

    public int? Status { get; init; }

    public string? ContentType { get; init; }

    public long? Sent { get; init; }

    public long? Received { get; init; }

    public int? DurationMs { get; init; }

    /// <summary>Time to first byte.</summary>
    public int? LatencyMs { get; init; }

    public int ConnectionId { get; init; }

    public string? Process { get; init; }

    /// <summary>
    /// These flags are nullable, so a row can carry no value at all for Pending and WebSocket,
    /// unlike ExchangeDetail.Pending, which is a plain bool.
    /// </summary>
    public bool? Pending { get; init; }

    public bool? WebSocket { get; init; }

    public string? Error { get; init; }

    public List<string>? Tags { get; init; }

    public string? Comment { get; init; }
}

/// <summary>
/// One page of list results. TotalMatched counts every match across all pages, so it can exceed
/// Exchanges.Count, and NextAfterId is null on the last page.
/// </summary>
public sealed class ExchangePage
{
    public List<ExchangeSummary> Exchanges { get; init; } = [];

    /// <summary>Number of exchanges matching the filters (not just this page).</summary>
    public int TotalMatched { get; init; }

    public bool HasMore { get; init; }

    /// <summary>Pass this value as <c>after_id</c> to fetch the next page. Null on the last page.</summary>
    public int? NextAfterId { get; init; }

    public string? Hint { get; init; }
}

/// <summary>Aggregate view of the exchanges matching a filter: status classes, hosts, and notable exchanges.</summary>
public sealed class ExchangeSummaryReport
{
    /// <summary>Exchanges matching the filters.</summary>
    public int TotalMatched { get; set; }

    /// <summary>All exchanges in the session, matching or not.</summary>
    public int TotalInSession { get; set; }

    /// <summary>
    /// Unlike the other models, these counters use set, and the dictionaries are get-only but
    /// created up front. A report is therefore filled in step by step after construction, and
    /// callers add entries to the dictionaries rather than replacing them.
    /// </summary>
    public int Pending { get; set; }

    public int Errors { get; set; }

    public int ClientErrors { get; set; }

    public int WebSockets { get; set; }

    /// <summary>Status code to count.</summary>
    public Dictionary<string, int> ByStatus { get; } = new();

    public Dictionary<string, int> ByMethod { get; } = new();

    public Dictionary<string, int> ByContentType { get; } = new();

    public Dictionary<string, int> ByProcess { get; } = new();

    public List<HostSummary> Hosts { get; set; } = [];

    public int ConnectionCount { get; set; }

    /// <summary>Requests served on an already-open connection rather than a new handshake.</summary>
    public int ConnectionReuses { get; set; }

    public int HostCount { get; set; }

    public long SentBytes { get; set; }

    public long ReceivedBytes { get; set; }

    public DateTime? FirstStartedAt { get; set; }

    public DateTime? LastStartedAt { get; set; }

    /// <summary>
    /// Null when the report carries no percentile set; when one is present, PercentileSet.Samples
    /// says how many values fed it.
    /// </summary>
    public PercentileSet? DurationMs { get; set; }

    public PercentileSet? LatencyMs { get; set; }

    /// <summary>
    /// Each list holds compact ExchangeSummary rows whose Id can be passed on to the detail tools.
    /// </summary>
    public List<ExchangeSummary> Slowest { get; set; } = [];

    public List<ExchangeSummary> Largest { get; set; } = [];

    public List<ExchangeSummary> RecentErrors { get; set; } = [];

    public string? Hint { get; set; }
}

public sealed class HostSummary
{
    public string Host { get; init; } = "";

    public int Count { get; init; }

    /// <summary>
    /// Errors is nullable while Count and Connections are not, so a host row can carry no error
    /// figure at all.
    /// </summary>
    public int? Errors { get; init; }

    public int Connections { get; init; }

    public long Sent { get; init; }

    public long Received { get; init; }

    public int? P50DurationMs { get; init; }

    public int? P95DurationMs { get; init; }
}

/// <summary>Percentiles over a sample.</summary>
public sealed class PercentileSet
{
    /// <summary>
    /// The number of values behind P50, P95 and Max, which are whole numbers in the unit of the
    /// field that holds the set.
    /// </summary>
    public int Samples { get; init; }

    public int P50 { get; init; }

    public int P95 { get; init; }

    public int Max { get; init; }
}

/// <summary>Result of the <c>wait_for_exchange</c> tool: exchanges that matched, or a timeout.</summary>
public sealed class WaitResult
{
    public List<ExchangeSummary> Exchanges { get; init; } = [];

    public int Matched { get; init; }

    /// <summary>
    /// Pairs with WaitedMs, and LastId lets the next wait continue after the newest id seen.
    /// </summary>
    public bool TimedOut { get; init; }

    public int WaitedMs { get; init; }

    /// <summary>Highest exchange id at the time the result was produced.</summary>
    public int LastId { get; init; }

    public string? Hint { get; init; }
}

/// <summary>Detailed view of one exchange: headers, body availability, timings, and connection.</summary>
public sealed class ExchangeDetail
{
    public int Id { get; init; }

    public int ConnectionId { get; init; }

    public string Method { get; init; } = "";

    public string Url { get; init; } = "";

    public string HttpVersion { get; init; } = "";

    public int? Status { get; init; }

    public bool Pending { get; init; }

    public List<string> RequestHeaders { get; init; } = [];

    public List<string>? ResponseHeaders { get; init; }

    public List<string>? RequestTrailers { get; init; }

    public List<string>? ResponseTrailers { get; init; }

    public BodyInfo? RequestBody { get; init; }

    public BodyInfo? ResponseBody { get; init; }

    public Timings? Timings { get; init; }

    /// <summary>
    /// Declared non-nullable but initialised with null!, so an instance built without setting it
    /// holds null despite its type.
    /// </summary>
    public ConnectionSummary Connection { get; init; } = null!;

    public string? Process { get; init; }

    public string? Agent { get; init; }

    public List<string>? Tags { get; init; }

    public string? Comment { get; init; }

    public List<string>? ClientErrors { get; init; }

    public int? WebSocketMessageCount { get; init; }

    /// <summary>
    /// The slow-request prompt reads this flag, as rawPacketCaptureAvailable, to decide whether to
    /// call the packet correlation tool.
    /// </summary>
    public bool RawPacketCaptureAvailable { get; init; }
}

/// <summary>
/// Describes a body only by its length, content type and encoding; the bytes themselves are not
/// part of this model.
/// </summary>
public sealed class BodyInfo
{
    public long Length { get; init; }

    public string? ContentType { get; init; }

    public string? ContentEncoding { get; init; }
}
