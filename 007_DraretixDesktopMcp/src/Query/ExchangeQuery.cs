/*
 * Answers the MCP queries over the captured exchanges of the open session. List pages through
 * them, Summarize aggregates counts, bytes, hosts and timings, and WaitForExchanges polls until
 * enough new ones arrive. All three take the session's index and pass it through Match, which
 * applies every option as an AND of conditions. An archive reader is opened only when a structured
 * filter or a body search needs it, and it is disposed before Match returns. Each call awaits the
 * first FileState the observable yields instead of keeping one, and invalid filter input surfaces
 * as McpException.
 */
using System.Diagnostics;
using System.Reactive.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Draretix.Desktop.Mcp.Models;
using Draretix.Desktop.Services._Utils;
using Draretix.Desktop.Services.Models;
using Draretix.Readers;
using Draretix.Rules.Filters;
using ModelContextProtocol;

namespace Draretix.Desktop.Mcp.Query;

/// <summary>
/// Reads the open session for the MCP tools: the archive of its working directory and the live index (TrunkState) that
/// grows while the proxy records, independently of the filter the user applied in the UI.
/// </summary>
public sealed class ExchangeQuery
{
    private readonly IObservable<FileState> _fileStates;

    public ExchangeQuery(IObservable<FileState> fileStates)
    {
        _fileStates = fileStates;
    }

    /// <summary>
    /// The caller owns the returned reader and must dispose it; Match does so in its finally block.
    /// </summary>
    public async Task<IArchiveReader> GetReader()
    {
        var fileState = await _fileStates.FirstAsync();
        return new DirectoryArchiveReader(fileState.WorkingDirectory, leaveOpen: true);
    }

    public async Task<TrunkState> GetTrunkState()
    {
        var fileState = await _fileStates.FirstAsync();
        return await fileState.ContentOperation.Observable.FirstAsync();
    }

    /// <summary>
    /// Matched exchanges are sorted by id, cut at the AfterId cursor in the reading direction, then
    /// paged. Example: ids 1 to 10, NewestFirst, Limit 3 gives 10, 9, 8 with NextAfterId 8, and the
    /// next call with AfterId 8 gives 7, 6, 5.
    /// </summary>
    public async Task<ExchangePage> List(ListExchangeOptions options)
    {
        var trunk = await GetTrunkState();
        var matched = await Match(trunk, options);

        var ordered = options.NewestFirst ? matched.OrderByDescending(e => e.Id) : matched.OrderBy(e => e.Id);
        var remaining = ordered
            .Where(e => options.AfterId == null || (options.NewestFirst ? e.Id < options.AfterId : e.Id > options.AfterId))
            .ToList();

        // A limit of 0 or less becomes 1, and one above 500 becomes 500.
        var limit = Math.Clamp(options.Limit, 1, 500);
        var page = remaining.Take(limit).ToList();
        // TotalMatched below counts every match, while HasMore looks only at what remains past the
        // cursor.
        var hasMore = remaining.Count > page.Count;

        return new ExchangePage
        {
            Exchanges = page.Select(ToSummary).ToList(),
            TotalMatched = matched.Count,
            HasMore = hasMore,
            NextAfterId = hasMore ? page[^1].Id : null,
            Hint = matched.Count == 0
                ? trunk.Exchanges.Count == 0
                    ? "The session is empty: no traffic was captured yet."
                    : "No exchange matched the filters."
                : null
        };
    }

    /// <summary>
    /// One pass counts per exchange, so one exchange can add to several counters: a 500 with a
    /// client error counts in both Errors and ClientErrors.
    /// </summary>
    public async Task<ExchangeSummaryReport> Summarize(ListExchangeOptions options, int top)
    {
        var trunk = await GetTrunkState();
        var matched = (await Match(trunk, options)).OrderBy(e => e.Id).ToList();
        // top is clamped to 1..50 and caps the Hosts, Slowest, Largest and RecentErrors lists
        // only.
        top = Math.Clamp(top, 1, 50);

        var report = new ExchangeSummaryReport
        {
            TotalMatched = matched.Count,
            TotalInSession = trunk.Exchanges.Count
        };

        foreach (var exchange in matched)
        {
            if (exchange.Pending)
                report.Pending++;
            if (IsError(exchange))
                report.Errors++;
            if (exchange.ClientErrors.Count > 0)
                report.ClientErrors++;
            if (exchange.IsWebSocket)
                report.WebSockets++;
            if (exchange.Metrics.ReusingConnection)
                report.ConnectionReuses++;

            Increment(report.ByStatus, exchange.StatusCode > 0 ? exchange.StatusCode.ToString() : "none");
            Increment(report.ByMethod, exchange.Method);
            // Parameters are dropped, so "text/html; charset=utf-8" counts as "text/html".
            Increment(report.ByContentType, exchange.ContentType?.Split(';')[0].Trim() ?? "none");
            Increment(report.ByProcess, ProcessName(exchange) ?? "unknown");

            report.SentBytes += exchange.Sent;
            report.ReceivedBytes += exchange.Received;
        }

        // Hosts are ranked by exchange count, with ties broken by ordinal host name; Errors is
        // null rather than 0 for a host without errors, and connection id 0 is not counted as a
        // connection.
        report.Hosts = matched.GroupBy(e => e.KnownAuthority)
            .Select(g =>
            {
                var durations = g.Select(OverallDuration).OfType<int>().ToList();
                var errors = g.Count(IsError);

                return new HostSummary
                {
                    Host = g.Key,
                    Count = g.Count(),
                    Errors = errors > 0 ? errors : null,
                    Connections = g.Where(e => e.ConnectionId != 0).Select(e => e.ConnectionId).Distinct().Count(),
                    Sent = g.Sum(e => e.Sent),
                    Received = g.Sum(e => e.Received),
                    P50DurationMs = durations.Count > 0 ? Percentile(durations, 50) : null,
                    P95DurationMs = durations.Count > 0 ? Percentile(durations, 95) : null
                };
            })
            .OrderByDescending(h => h.Count)
            .ThenBy(h => h.Host, StringComparer.Ordinal)
            .Take(top)
            .ToList();

        // Counted over all matched exchanges, not only the top hosts kept above.
        report.HostCount = matched.Select(e => e.KnownAuthority).Distinct().Count();
        report.ConnectionCount = matched.Where(e => e.ConnectionId != 0).Select(e => e.ConnectionId).Distinct().Count();

        // A default ReceivedFromProxy means the start is unset, so it is excluded from the first
        // and last start times.
        var started = matched.Where(e => e.Metrics.ReceivedFromProxy != default).Select(e => e.Metrics.ReceivedFromProxy).ToList();
        report.FirstStartedAt = started.Count > 0 ? started.Min() : null;
        report.LastStartedAt = started.Count > 0 ? started.Max() : null;

        report.DurationMs = PercentileSetOf(matched.Select(OverallDuration));
        report.LatencyMs = PercentileSetOf(matched.Select(Latency));

        // Exchanges without a known duration are left out rather than ranked as zero.
        report.Slowest = matched.Where(e => OverallDuration(e) != null)
            .OrderByDescending(e => OverallDuration(e)).Take(top).Select(ToSummary).ToList();
        report.Largest = matched.OrderByDescending(e => e.Sent + e.Received).Take(top).Select(ToSummary).ToList();
        report.RecentErrors = matched.Where(IsError).OrderByDescending(e => e.Id).Take(top).Select(ToSummary).ToList();

        report.Hint = matched.Count == 0
            ? "No exchange matched the filters."
            : "Use draretix_get_exchange on the ids above for details, draretix_list_exchanges to page through a host or a kind of failure.";

        return report;
    }

    /// <summary>
    /// Each pass re-reads the current index and reruns the full Match, keeping exchanges with ids
    /// above afterId and, when requireCompleted is set, only those no longer pending. The loop ends
    /// when enough have arrived or the timeout has run out; cancellation surfaces as
    /// OperationCanceledException from the wait.
    /// </summary>
    public async Task<WaitResult> WaitForExchanges(
        ListExchangeOptions options, int afterId, int minCount, bool requireCompleted, TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        var watch = Stopwatch.StartNew();
        var fileState = await _fileStates.FirstAsync();

        // Each new index wakes the loop up; the bounded wait covers a state that changes between the check and the wait.
        using var changed = new SemaphoreSlim(0);
        using var subscription = fileState.ContentOperation.Observable.Subscribe(_ => changed.Release());

        while (true)
        {
            var trunk = await fileState.ContentOperation.Observable.FirstAsync();
            var arrived = (await Match(trunk, options))
                .Where(e => e.Id > afterId && (!requireCompleted || !e.Pending))
                .OrderBy(e => e.Id)
                .ToList();

            var remaining = timeout - watch.Elapsed;

            // A minCount of 0 or less is treated as 1, so the call waits for at least one
            // exchange.
            if (arrived.Count >= Math.Max(minCount, 1) || remaining <= TimeSpan.Zero)
            {
                var timedOut = arrived.Count < Math.Max(minCount, 1);

                // Exchanges is capped by the clamped Limit while Matched reports every arrival,
                // and LastId lets the caller resume from the newest id in the index.
                return new WaitResult
                {
                    Exchanges = arrived.Take(Math.Clamp(options.Limit, 1, 500)).Select(ToSummary).ToList(),
                    Matched = arrived.Count,
                    TimedOut = timedOut,
                    WaitedMs = (int)watch.ElapsedMilliseconds,
                    LastId = trunk.MaxExchangeId,
                    Hint = timedOut
                        ? $"Timed out with {arrived.Count} of {minCount} exchanges. Call again with after_id={afterId} to keep waiting."
                        : null
                };
            }

            // Waits for a change signal for at most 500 ms, or for what is left of the timeout
            // when that is shorter; remaining is always positive here, because the branch above
            // returns once it reaches zero.
            await changed.WaitAsync(remaining < TimeSpan.FromMilliseconds(500) ? remaining : TimeSpan.FromMilliseconds(500),
                cancellationToken);
        }
    }

    /// <summary>
    /// Each header becomes "Name: Value"; null headers give an empty list.
    /// </summary>
    public static List<string> HeaderLines(IEnumerable<HeaderFieldInfo>? headers)
        => headers == null ? new List<string>() : headers.Select(h => $"{h.Name}: {h.Value}").ToList();

    /// <summary>Milliseconds from the request reaching the proxy to the end of the response; null while unknown.</summary>
    public static int? OverallDuration(ExchangeInfo exchange)
    {
        var metrics = exchange.Metrics;

        // Default timestamps mean a step was not recorded, so the duration stays unknown.
        if (metrics == null || metrics.ReceivedFromProxy == default || metrics.ResponseBodyEnd == default)
            return null;

        // Example: a start of 12:00:00.000 and a body end of 12:00:01.250 give 1250; fractions of
        // a millisecond are truncated.
        return (int)(metrics.ResponseBodyEnd - metrics.ReceivedFromProxy).TotalMilliseconds;
    }

    public static string? ProcessName(ExchangeInfo exchange)
        => exchange.ProcessInfo?.ProcessPath != null ? ProcessNameHelper.GetProcessName(exchange.ProcessInfo.ProcessPath) : null;

    /// <summary>Time to first byte: from the request sent to the first response byte.</summary>
    private static int? Latency(ExchangeInfo exchange)
    {
        var metrics = exchange.Metrics;

        // Same rule as OverallDuration: either timestamp unset gives null.
        if (metrics == null || metrics.RequestBodySent == default || metrics.ResponseHeaderStart == default)
            return null;

        return (int)(metrics.ResponseHeaderStart - metrics.RequestBodySent).TotalMilliseconds;
    }

    /// <summary>
    /// Any client error counts, so an exchange without a status code is an error when the client
    /// reported a failure.
    /// </summary>
    private static bool IsError(ExchangeInfo exchange) => exchange.StatusCode >= 400 || exchange.ClientErrors.Count > 0;

    /// <summary>
    /// Optional fields become null rather than false, 0 or empty, so Pending and WebSocket are only
    /// ever true or null.
    /// </summary>
    private static ExchangeSummary ToSummary(ExchangeInfo exchange) => new()
    {
        Id = exchange.Id,
        Method = exchange.Method,
        Url = exchange.FullUrl ?? "",
        Status = exchange.StatusCode > 0 ? exchange.StatusCode : null,
        ContentType = exchange.ContentType,
        Sent = exchange.Sent,
        Received = exchange.Received,
        DurationMs = OverallDuration(exchange),
        LatencyMs = Latency(exchange),
        ConnectionId = exchange.ConnectionId,
        Process = ProcessName(exchange),
        Pending = exchange.Pending ? true : null,
        WebSocket = exchange.IsWebSocket ? true : null,
        Error = exchange.ClientErrors.FirstOrDefault()?.Message,
        Tags = exchange.Tags.Count > 0 ? exchange.Tags.Select(t => t.Value).ToList() : null,
        Comment = string.IsNullOrWhiteSpace(exchange.Comment) ? null : exchange.Comment
    };

    private async Task<List<ExchangeInfo>> Match(TrunkState trunk, ListExchangeOptions options)
    {
        // All options are parsed before any exchange is read, so an invalid regex or filter throws
        // McpException without opening a reader.
        var filter = ParseFilter(options.FilterJson);
        var urlRegex = ParseRegex(options.UrlRegex);
        var requestHeader = ParseHeaderCondition(options.RequestHeader);
        var responseHeader = ParseHeaderCondition(options.ResponseHeader);
        // Taken once, so every exchange is tested against the same LastSeconds window.
        var now = DateTime.UtcNow;

        IArchiveReader? reader = null;

        if (filter != null || (options.SearchBodies && !string.IsNullOrEmpty(options.Text)))
            reader = await GetReader();

        try
        {
            // ToList inside the try is needed: the query is lazy, and without it the reader would
            // be disposed before the filters that use it run.
            return trunk.Exchanges.Select(e => e.ExchangeInfo.Original)
                .Where(e => Contains(e.KnownAuthority, options.Host))
                .Where(e => options.Method == null || string.Equals(e.Method, options.Method, StringComparison.OrdinalIgnoreCase))
                .Where(e => Contains(e.FullUrl, options.UrlContains))
                .Where(e => urlRegex == null || urlRegex.IsMatch(e.FullUrl ?? ""))
                .Where(e => options.Status is not { Count: > 0 } || options.Status.Contains(e.StatusCode))
                .Where(e => options.StatusClass == null || e.StatusCode / 100 == options.StatusClass)
                .Where(e => Contains(e.ContentType, options.ContentTypeContains))
                .Where(e => requestHeader == null || HasHeader(e.GetRequestHeaders(), requestHeader.Value))
                .Where(e => responseHeader == null || HasHeader(e.GetResponseHeaders(), responseHeader.Value))
                .Where(e => Contains(ProcessName(e), options.Process))
                .Where(e => options.Tag == null || e.Tags.Any(t => Contains(t.Value, options.Tag)))
                .Where(e => !options.WebSocketOnly || e.IsWebSocket)
                .Where(e => options.ConnectionId == null || e.ConnectionId == options.ConnectionId)
                .Where(e => options.MinDurationMs == null || OverallDuration(e) >= options.MinDurationMs)
                .Where(e => !options.OnlyErrors || IsError(e))
                .Where(e => options.LastSeconds == null || Started(e) >= now.AddSeconds(-options.LastSeconds.Value))
                .Where(e => options.StartedAfter == null || Started(e) >= options.StartedAfter.Value.UtcDateTime)
                .Where(e => options.StartedBefore == null || Started(e) <= options.StartedBefore.Value.UtcDateTime)
                .Where(e => string.IsNullOrEmpty(options.Text) || HasText(e, options.Text, options.SearchBodies ? reader : null))
                .Where(e => filter == null
                            || filter.Apply(new Authority(e.KnownAuthority, e.KnownPort, e.Secure), e, reader))
                .ToList();
        }
        finally
        {
            reader?.Dispose();
        }
    }

    /// <summary>The start of an exchange in UTC (the proxy records UTC); an unset start never matches a window.</summary>
    private static DateTime? Started(ExchangeInfo exchange)
        => exchange.Metrics.ReceivedFromProxy == default ? null : exchange.Metrics.ReceivedFromProxy.ToUniversalTime();

    /// <summary>
    /// A null term matches everything; a null value never matches a non-null term; otherwise a
    /// case-insensitive substring test.
    /// </summary>
    private static bool Contains(string? value, string? term)
        => term == null || (value != null && value.Contains(term, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Checks the cheap places first, the URL and each header line, and reads bodies only when a
    /// reader is given, loading each whole body into memory.
    /// </summary>
    private static bool HasText(ExchangeInfo exchange, string text, IArchiveReader? bodyReader)
    {
        if (Contains(exchange.FullUrl, text)
            || HeaderLines(exchange.GetRequestHeaders()).Any(l => Contains(l, text))
            || HeaderLines(exchange.GetResponseHeaders()).Any(l => Contains(l, text)))
            return true;

        if (bodyReader == null)
            return false;

        return Contains(ReadText(bodyReader.GetDecodedRequestBody(exchange.Id)), text)
               || Contains(ReadText(bodyReader.GetDecodedResponseBody(exchange.Id)), text);
    }

    /// <summary>
    /// Disposes the stream and always decodes it as UTF-8.
    /// </summary>
    private static string? ReadText(Stream? stream)
    {
        if (stream == null)
            return null;

        using (stream)
        using (var streamReader = new StreamReader(stream, Encoding.UTF8))
            return streamReader.ReadToEnd();
    }

    /// <summary>
    /// The header name must match exactly, ignoring case, while the value only needs to contain the
    /// condition's value.
    /// </summary>
    private static bool HasHeader(IEnumerable<HeaderFieldInfo>? headers, (string Name, string? Value) condition)
        => headers != null && headers.Any(h =>
            h.Name.Span.Equals(condition.Name.AsSpan(), StringComparison.OrdinalIgnoreCase)
            && (condition.Value == null || h.Value.ToString().Contains(condition.Value, StringComparison.OrdinalIgnoreCase)));

    /// <summary>'name: value-substring', or 'name:' (or 'name') for presence.</summary>
    private static (string Name, string? Value)? ParseHeaderCondition(string? condition)
    {
        // Splits at the first colon, so "X-Id: a:b" gives name "X-Id" and value "a:b", and "X-Id:"
        // gives a presence test.
        if (string.IsNullOrWhiteSpace(condition))
            return null;

        var separator = condition.IndexOf(':');

        if (separator < 0)
            return (condition.Trim(), null);

        var value = condition[(separator + 1)..].Trim();
        return (condition[..separator].Trim(), value.Length == 0 ? null : value);
    }

    /// <summary>
    /// Only null means no regex; an empty pattern is compiled and matches every URL. Matching
    /// ignores case and each match is limited to one second.
    /// </summary>
    private static Regex? ParseRegex(string? pattern)
    {
        if (pattern == null)
            return null;

        try
        {
            return new Regex(pattern, RegexOptions.IgnoreCase, TimeSpan.FromSeconds(1));
        }
        catch (ArgumentException ex)
        {
            throw new McpException($"url_regex is not a valid regular expression: {ex.Message}");
        }
    }

    /// <summary>
    /// Anything other than a JSON object means no filter; an object without typeKind, one that
    /// deserializes to null, or one the serializer rejects throws McpException.
    /// </summary>
    private static Filter? ParseFilter(JsonElement? filterJson)
    {
        if (filterJson is not { ValueKind: JsonValueKind.Object } json)
            return null;

        if (!json.TryGetProperty("typeKind", out _))
            throw new McpException("filter_json must have a typeKind. See draretix_describe_filters.");

        try
        {
            return json.Deserialize<Filter>(GlobalArchiveOption.ConfigSerializerOptions)
                   ?? throw new McpException("filter_json is empty.");
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            throw new McpException($"filter_json is not a valid filter: {ex.Message}");
        }
    }

    /// <summary>
    /// Adds the key with 1 the first time, then increments it.
    /// </summary>
    private static void Increment(Dictionary<string, int> counts, string key)
        => counts[key] = counts.TryGetValue(key, out var count) ? count + 1 : 1;

    /// <summary>
    /// Null values are dropped; with no samples left the whole set is null rather than zeros.
    /// </summary>
    private static PercentileSet? PercentileSetOf(IEnumerable<int?> values)
    {
        var samples = values.OfType<int>().ToList();

        if (samples.Count == 0)
            return null;

        return new PercentileSet
        {
            Samples = samples.Count,
            P50 = Percentile(samples, 50),
            P95 = Percentile(samples, 95),
            Max = samples.Max()
        };
    }

    /// <summary>Nearest-rank percentile.</summary>
    private static int Percentile(List<int> values, int percentile)
    {
        // Sorts a copy on each call. Example: 10 values at percentile 95 give rank ceil(9.5) = 10,
        // the largest value; at 50 they give rank 5, the fifth smallest. The clamp keeps rank 0,
        // from percentile 0, at the first element.
        var sorted = values.OrderBy(v => v).ToList();
        var rank = (int)Math.Ceiling(percentile / 100.0 * sorted.Count);
        return sorted[Math.Clamp(rank - 1, 0, sorted.Count - 1)];
    }
}
