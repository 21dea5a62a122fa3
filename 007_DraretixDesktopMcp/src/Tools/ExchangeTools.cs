/*
 * Exposes the captured HTTP exchanges and connections of the current session as MCP tools, plus a
 * catalog of the filter types they accept. The list, summary and wait tools copy their snake_case
 * arguments into a ListExchangeOptions and pass it to ExchangeQuery, which does the matching. The
 * detail, connection and curl tools get a reader from ExchangeQuery, look up one record by id and
 * throw McpException when it is absent. GetExchange and GetConnection count the exchanges sharing
 * a connection from the trunk state and build the same ConnectionSummary. DescribeFilters finds
 * Filter subclasses by reflection, builds instances with TryCreate and trims their serialized
 * examples with PruneFilterMetadata.
 */
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Nodes;
using Draretix.Desktop.Mcp.Models;
using Draretix.Desktop.Mcp.Query;
using Draretix.Utils;
using Draretix.Utils.Curl;
using Draretix.Rules.Filters;
using Microsoft.Extensions.DependencyInjection;
using Draretix.Desktop.Services;
using Draretix.Desktop.Services.Models;
using Draretix.Formatters.Metrics;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace Draretix.Desktop.Mcp.Tools;

/// <summary>
/// Every tool is a static method, so the class holds no state of its own. The ExchangeQuery,
/// IServiceProvider and CancellationToken parameters are supplied by the MCP server, not by the
/// caller, and their names do not appear in the tool's argument schema.
/// </summary>
[McpServerToolType]
public sealed class ExchangeTools
{
    /// <summary>
    /// No argument is validated or clamped here, so a limit of 0 or 1000 or a negative after_id
    /// reaches ExchangeQuery.List exactly as the caller sent it.
    /// </summary>
    [McpServerTool(Name = "draretix_list_exchanges", Title = "List / search captured exchanges",
        ReadOnly = true, Idempotent = true)]
    [Description("Lists HTTP exchanges (request/response pairs) of the current session, oldest first by default, paged with " +
                 "after_id. All filters are ANDed. Independent from the filter the human applied in the UI. Returns compact rows: " +
                 "id, method, url, status, contentType, sent/received bytes, durationMs, latencyMs (time to first response byte), " +
                 "connectionId, process, tags. Use draretix_get_exchange on an id for details.")]
    public static Task<ExchangePage> ListExchanges(
        ExchangeQuery query,
        [Description("Hostname substring, e.g. 'api.github.com' or 'github'.")] string? host = null,
        [Description("HTTP method, e.g. GET, POST.")] string? method = null,
        [Description("Case-insensitive substring of the full URL.")] string? url_contains = null,
        [Description("Regular expression matched against the full URL.")] string? url_regex = null,
        [Description("Exact status codes to keep, e.g. [401, 403].")] int[]? status = null,
        [Description("Status class to keep: 2, 3, 4 or 5.")] int? status_class = null,
        [Description("Substring of the response content-type, e.g. 'json', 'html', 'image'.")] string? content_type = null,
        [Description("Request header to match as 'name: value-substring', e.g. 'authorization: Bearer'. 'name:' alone matches presence.")] string? request_header = null,
        [Description("Response header to match as 'name: value-substring', e.g. 'cache-control: no-store'.")] string? response_header = null,
        [Description("Originating process name substring, e.g. 'chrome', 'node'.")] string? process = null,
        [Description("Tag value substring.")] string? tag = null,
        [Description("Free text searched in request and response headers (and bodies when search_bodies is true). Case-insensitive.")]
        string? text = null,
        [Description("Also search request and response bodies for 'text'. Slower on large sessions.")] bool search_bodies = false,
        [Description("Keep only WebSocket exchanges.")] bool websocket_only = false,
        [Description("Keep only exchanges on this connection id.")] int? connection_id = null,
        [Description("Keep only exchanges whose total duration is at least this many milliseconds.")] int? min_duration_ms = null,
        [Description("Keep only failed exchanges: status >= 400 or a client/network error.")] bool only_errors = false,
        [Description("Keep only exchanges that started within the last N seconds, e.g. 30 for 'what just happened'.")] int? last_seconds = null,
        [Description("Keep only exchanges that started at or after this instant (ISO 8601, e.g. 2026-10-10T07:58:00Z). startedAt on draretix_get_exchange uses the same clock.")] DateTimeOffset? started_after = null,
        [Description("Keep only exchanges that started at or before this instant (ISO 8601).")] DateTimeOffset? started_before = null,
        [Description("Advanced: a raw Draretix filter object (same JSON as rule files / view filters, must have typeKind). See draretix_describe_filters.")] JsonElement? filter_json = null,
        [Description("Pagination cursor: only return exchanges after this id (before it when newest_first). Use next_after_id from the previous page.")] int? after_id = null,
        [Description("Return the most recent exchanges first.")] bool newest_first = false,
        [Description("Page size, 1-500. Default 50.")] int limit = 50)
    {
        // Each option comes from exactly one argument. The status array is copied into a list, and
        // a null array stays null so that no status filter applies.
        return query.List(new ListExchangeOptions
        {
            Host = host,
            Method = method,
            UrlContains = url_contains,
            UrlRegex = url_regex,
            Status = status?.ToList(),
            StatusClass = status_class,
            ContentTypeContains = content_type,
            RequestHeader = request_header,
            ResponseHeader = response_header,
            Process = process,
            Tag = tag,
            Text = text,
            SearchBodies = search_bodies,
            WebSocketOnly = websocket_only,
            ConnectionId = connection_id,
            MinDurationMs = min_duration_ms,
            OnlyErrors = only_errors,
            LastSeconds = last_seconds,
            StartedAfter = started_after,
            StartedBefore = started_before,
            FilterJson = filter_json,
            AfterId = after_id,
            NewestFirst = newest_first,
            Limit = limit
        });
    }

    /// <summary>
    /// Takes a subset of the list filters. Header matching, body search, WebSocket-only, connection
    /// id and paging are not parameters here, and top is passed next to the options rather than
    /// inside them.
    /// </summary>
    [McpServerTool(Name = "draretix_summarize_exchanges", Title = "Aggregate statistics over exchanges",
        ReadOnly = true, Idempotent = true)]
    [Description("One compact report over the exchanges matching the filters (same filters as draretix_list_exchanges, no paging): totals, " +
                 "errors, bytes, duration and time-to-first-byte percentiles, breakdown by status class / method / content type / " +
                 "process, per-host table (count, errors, connections, p50/p95), and the slowest, largest and most recent failed " +
                 "exchanges with their ids. Call this before paging through draretix_list_exchanges: it answers 'what is in this " +
                 "session' in a few hundred tokens.")]
    public static Task<ExchangeSummaryReport> SummarizeExchanges(
        ExchangeQuery query,
        [Description("Hostname substring.")] string? host = null,
        [Description("HTTP method.")] string? method = null,
        [Description("Case-insensitive substring of the full URL.")] string? url_contains = null,
        [Description("Regular expression matched against the full URL.")] string? url_regex = null,
        [Description("Exact status codes to keep.")] int[]? status = null,
        [Description("Status class to keep: 2, 3, 4 or 5.")] int? status_class = null,
        [Description("Substring of the response content-type.")] string? content_type = null,
        [Description("Originating process name substring.")] string? process = null,
        [Description("Tag value substring.")] string? tag = null,
        [Description("Free text searched in request and response headers.")] string? text = null,
        [Description("Keep only exchanges whose total duration is at least this many milliseconds.")] int? min_duration_ms = null,
        [Description("Keep only failed exchanges (status >= 400 or client/network error).")] bool only_errors = false,
        [Description("Keep only exchanges that started within the last N seconds.")] int? last_seconds = null,
        [Description("Keep only exchanges that started at or after this instant (ISO 8601).")] DateTimeOffset? started_after = null,
        [Description("Keep only exchanges that started at or before this instant (ISO 8601).")] DateTimeOffset? started_before = null,
        [Description("Advanced: a raw Draretix filter object with typeKind. See draretix_describe_filters.")] JsonElement? filter_json = null,
        [Description("Rows kept in each table (hosts, slowest, largest, recent errors), 1-50. Default 10.")] int top = 10)
    {
        // AfterId, NewestFirst, Limit, RequestHeader, ResponseHeader, SearchBodies, WebSocketOnly
        // and ConnectionId are never set, so they keep the defaults that ListExchangeOptions gives
        // them. The summary therefore covers every matching exchange, not one page of them.
        return query.Summarize(new ListExchangeOptions
        {
            Host = host,
            Method = method,
            UrlContains = url_contains,
            UrlRegex = url_regex,
            Status = status?.ToList(),
            StatusClass = status_class,
            ContentTypeContains = content_type,
            Process = process,
            Tag = tag,
            Text = text,
            MinDurationMs = min_duration_ms,
            OnlyErrors = only_errors,
            LastSeconds = last_seconds,
            StartedAfter = started_after,
            StartedBefore = started_before,
            FilterJson = filter_json
        }, top);
    }

    [McpServerTool(Name = "draretix_to_curl", Title = "Export an exchange as a curl command",
        ReadOnly = true, Idempotent = true)]
    [Description("Builds the curl command that reproduces an exchange's request (method, URL, headers, body), as the app's " +
                 "'Copy as curl' does. Returns a bash and a cmd.exe variant, each with and without routing through the Draretix " +
                 "proxy (so the replay shows up in the session). A request body is written to a temp file referenced by the " +
                 "command; bodyFile gives its path.")]
    public static async Task<object> ToCurl(
        ExchangeQuery query,
        IServiceProvider services,
        [Description("Exchange id.")] int exchange_id)
    {
        // The exchange is looked up before any scope is created, so an unknown id fails fast with
        // McpException.
        var reader = await query.GetReader();
        var info = reader.ReadExchange(exchange_id)
                   ?? throw new McpException($"Exchange {exchange_id} not found in the current session.");

        // The converter and the proxy provider come from a scope created here, and that scope is
        // disposed when the method returns, after BuildCurlRequest has run.
        using var scope = services.CreateScope();
        var converter = scope.ServiceProvider.GetRequiredService<CurlRequestConverter>();

        // This flag alone decides whether the two through-proxy fields of the result are filled or
        // set to null.
        var proxyAvailable = true;
        IRunningProxyConfiguration proxyConfiguration;
        try
        {
            // Any exception, whether the provider cannot be resolved or GetConfiguration fails,
            // falls into the catch below rather than failing the tool.
            proxyConfiguration = await scope.ServiceProvider.GetRequiredService<IRunningProxyProvider>().GetConfiguration();
        }
        catch (Exception)
        {
            // Proxy not bound (headless): the direct commands still work.
            proxyConfiguration = new CurlProxyConfiguration("127.0.0.1", 0);
            proxyAvailable = false;
        }

        // One call produces the bash and cmd.exe forms, each with and without the proxy. FileName
        // holds the path of the body file written for the request.
        var result = converter.BuildCurlRequest(reader, info, proxyConfiguration, false);

        // The tool returns an anonymous object. An empty or null FileName becomes a null bodyFile,
        // and the note text changes with proxyAvailable so the caller knows why the proxy fields
        // may be null.
        return new
        {
            exchangeId = exchange_id,
            bashDirect = result.FlatBashArgs,
            bashThroughProxy = proxyAvailable ? result.FlatBashArgsWithProxy : null,
            cmdDirect = result.FlatCmdArgs,
            cmdThroughProxy = proxyAvailable ? result.FlatCmdArgsWithProxy : null,
            bodyFile = string.IsNullOrEmpty(result.FileName) ? null : result.FileName,
            note = proxyAvailable
                ? "Use the *ThroughProxy variant to have the replay recorded in the Draretix session; draretix_replay_exchange does the same without leaving the agent."
                : "The proxy is not bound, only the direct variants are returned."
        };
    }

    /// <summary>
    /// The timeout is the only argument clamped here. min_count, require_completed and limit go to
    /// ExchangeQuery.WaitForExchanges unchanged, and after_id is passed as its own argument, not
    /// through AfterId in the options.
    /// </summary>
    [McpServerTool(Name = "draretix_wait_for_exchanges", Title = "Wait for new exchanges to arrive", ReadOnly = true)]
    [Description("Blocks until at least min_count new exchanges (id greater than after_id) matching the filters have arrived, " +
                 "or timeout_ms elapses, then returns them. Use it after an action that should produce traffic " +
                 "(draretix_launch_app, draretix_replay_exchange, asking the user to click something) instead of polling " +
                 "draretix_list_exchanges. Take after_id from the previous page's next_after_id / last_id or from " +
                 "draretix_get_status.maxExchangeId. Exchanges that already arrived are returned immediately.")]
    public static Task<WaitResult> WaitForExchanges(
        ExchangeQuery query,
        CancellationToken cancellationToken,
        [Description("Only exchanges with an id greater than this are considered. Use draretix_get_status.maxExchangeId for 'from now on'.")] int after_id,
        [Description("Hostname substring.")] string? host = null,
        [Description("HTTP method.")] string? method = null,
        [Description("Case-insensitive substring of the full URL.")] string? url_contains = null,
        [Description("Status class to keep: 2, 3, 4 or 5.")] int? status_class = null,
        [Description("Keep only failed exchanges.")] bool only_errors = false,
        [Description("Advanced: a raw Draretix filter object with typeKind.")] JsonElement? filter_json = null,
        [Description("How many matching exchanges to wait for. Default 1.")] int min_count = 1,
        [Description("Only count exchanges whose response (or error) is complete, so rows carry a status. Default true.")] bool require_completed = true,
        [Description("Maximum wait in milliseconds, 100-120000. Default 15000.")] int timeout_ms = 15000,
        [Description("Maximum rows returned, 1-500. Default 50.")] int limit = 50)
    {
        // Math.Clamp bounds the wait between 100 and 120000 ms. For example, 50 becomes 100,
        // 500000 becomes 120000, and the default 15000 stays as it is. The CancellationToken is
        // passed through so the wait can end early.
        return query.WaitForExchanges(new ListExchangeOptions
        {
            Host = host,
            Method = method,
            UrlContains = url_contains,
            StatusClass = status_class,
            OnlyErrors = only_errors,
            FilterJson = filter_json,
            Limit = limit
        }, after_id, min_count, require_completed, TimeSpan.FromMilliseconds(Math.Clamp(timeout_ms, 100, 120000)), cancellationToken);
    }

    [McpServerTool(Name = "draretix_get_exchange", Title = "Get exchange details", ReadOnly = true, Idempotent = true)]
    [Description("Full detail of one exchange: request and response headers, body sizes and content types, timing breakdown " +
                 "(dns, tcp, tls, waiting/TTFB, receive), connection info (remote IP, TLS version, cipher, ALPN, certificate), " +
                 "process, tags, comment, client errors. Bodies are not included: use draretix_get_body or draretix_get_formatted.")]
    public static async Task<ExchangeDetail> GetExchange(
        ExchangeQuery query,
        IServiceProvider services,
        [Description("Exchange id as returned by draretix_list_exchanges.")] int exchange_id)
    {
        // Uses the same lookup as ToCurl: an unknown id throws McpException before anything else
        // is read.
        var reader = await query.GetReader();
        var info = reader.ReadExchange(exchange_id)
                   ?? throw new McpException($"Exchange {exchange_id} not found in the current session.");
        // ReadConnection may return null, and every later use of connection checks for that, so an
        // exchange without a stored connection still gets a detail.
        var connection = reader.ReadConnection(info.ConnectionId);

        // GetService returns null when no ExchangeMetricBuilder is registered. In that case, or
        // when Get returns null, the metrics come from a new ExchangeMetricInfo built from the
        // exchange's own Metrics and the connection.
        var metricBuilder = services.GetService(typeof(ExchangeMetricBuilder)) as ExchangeMetricBuilder;
        var metrics = metricBuilder?.Get(exchange_id, reader) ?? new ExchangeMetricInfo(exchange_id, info.Metrics, connection);

        // requestCount scans every exchange in the trunk state and counts those with the same
        // ConnectionId, the exchange itself included, so it is at least 1 whenever the exchange is
        // in the container.
        var container = await query.GetTrunkState();
        var requestCount = container.Exchanges.Count(e => e.ExchangeInfo.ConnectionId == info.ConnectionId);
        // A capture is only looked for when a connection was found. Otherwise hasCapture is false
        // and Connection in the detail is null.
        var hasCapture = connection != null && reader.HasCapture(connection.Id);

        // Null stands for absent data throughout. Status is null unless StatusCode is above 0,
        // ResponseHeaders is null when no response header was received, and trailers, tags,
        // comment and client errors are null when empty or blank. StartedAt is null for a default
        // timestamp, and TotalMs falls back to ExchangeQuery.OverallDuration when the metrics have
        // none. A client error reads "ErrorCode Message (NetworkErrorCode)", and the parenthesis
        // is left out when there is no network code. WebSocketMessageCount is null for
        // non-WebSocket exchanges and 0 when the message list is null.
        return new ExchangeDetail
        {
            Id = info.Id,
            ConnectionId = info.ConnectionId,
            Method = info.Method,
            Url = info.FullUrl,
            HttpVersion = info.HttpVersion,
            Status = info.StatusCode > 0 ? info.StatusCode : null,
            Pending = info.Pending,
            RequestHeaders = ExchangeQuery.HeaderLines(info.GetRequestHeaders()),
            ResponseHeaders = info.ResponseHeader == null ? null : ExchangeQuery.HeaderLines(info.GetResponseHeaders()),
            RequestTrailers = info.RequestTrailers is { Count: > 0 }
                ? ExchangeQuery.HeaderLines(info.RequestTrailers)
                : null,
            ResponseTrailers = info.ResponseTrailers is { Count: > 0 }
                ? ExchangeQuery.HeaderLines(info.ResponseTrailers)
                : null,
            RequestBody = !reader.HasRequestBody(exchange_id)
                ? null
                : new BodyInfo
                {
                    Length = reader.GetRequestBodyLength(exchange_id),
                    ContentType = HeaderValue(info.GetRequestHeaders(), "content-type"),
                    ContentEncoding = HeaderValue(info.GetRequestHeaders(), "content-encoding")
                },
            ResponseBody = !reader.HasResponseBody(exchange_id)
                ? null
                : new BodyInfo
                {
                    Length = reader.GetResponseBodyLength(exchange_id),
                    ContentType = HeaderValue(info.GetResponseHeaders(), "content-type"),
                    ContentEncoding = HeaderValue(info.GetResponseHeaders(), "content-encoding")
                },
            Timings = new Timings
            {
                StartedAt = info.Metrics.ReceivedFromProxy != default ? info.Metrics.ReceivedFromProxy : null,
                QueuedMs = metrics.Queued,
                DnsMs = metrics.Dns,
                TcpHandshakeMs = metrics.TcpHandShake,
                TlsHandshakeMs = metrics.SslHandShake,
                SendingHeaderMs = metrics.RequestHeader,
                SendingBodyMs = metrics.RequestBody,
                WaitingMs = metrics.Waiting,
                ReceivingHeaderMs = metrics.ReceivingHeader,
                ReceivingBodyMs = metrics.ReceivingBody,
                TotalMs = metrics.OverAllDuration ?? ExchangeQuery.OverallDuration(info),
                ConnectionReused = info.Metrics.ReusingConnection
            },
            Connection = connection == null ? null : ToConnectionSummary(connection, requestCount, hasCapture),
            Process = ExchangeQuery.ProcessName(info),
            Agent = info.Agent?.FriendlyName,
            Tags = info.Tags.Count > 0 ? info.Tags.Select(t => t.Value).ToList() : null,
            Comment = string.IsNullOrWhiteSpace(info.Comment) ? null : info.Comment,
            ClientErrors = info.ClientErrors.Count > 0
                ? info.ClientErrors.Select(e => $"{e.ErrorCode} {e.Message}{(e.NetworkErrorCode != null ? " (" + e.NetworkErrorCode + ")" : "")}")
                    .ToList()
                : null,
            WebSocketMessageCount = info.IsWebSocket ? info.WebSocketMessages?.Count ?? 0 : null,
            RawPacketCaptureAvailable = hasCapture
        };
    }

    [McpServerTool(Name = "draretix_get_connection", Title = "Get connection details", ReadOnly = true, Idempotent = true)]
    [Description("Details of one upstream connection (several exchanges can share a connection): remote/local endpoints, " +
                 "HTTP version, TLS parameters and server certificate, DNS/TCP/TLS timings, number of requests carried, and " +
                 "whether a raw packet capture (pcapng) exists for it.")]
    public static async Task<ConnectionSummary> GetConnection(
        ExchangeQuery query,
        [Description("Connection id (see connectionId on exchanges).")] int connection_id)
    {
        // An unknown connection id throws McpException. An exchange that points to a missing
        // connection does not throw in GetExchange, but this lookup does.
        var reader = await query.GetReader();
        var connection = reader.ReadConnection(connection_id)
                         ?? throw new McpException($"Connection {connection_id} not found in the current session.");

        // The request count is computed the same way as in GetExchange, by scanning the whole
        // trunk state.
        var container = await query.GetTrunkState();

        // Uses the same ToConnectionSummary as GetExchange, so the two tools report the same
        // connection fields.
        return ToConnectionSummary(connection,
            container.Exchanges.Count(e => e.ExchangeInfo.ConnectionId == connection_id),
            reader.HasCapture(connection_id));
    }

    [McpServerTool(Name = "draretix_describe_filters", Title = "List available filter types", ReadOnly = true, Idempotent = true)]
    [Description("Catalog of Draretix filter types usable in filter_json (draretix_list_exchanges) and in rules: typeKind, " +
                 "what it matches, the lifecycle scope, and JSON examples. Optionally narrowed by a name substring.")]
    public static List<object> DescribeFilters(
        [Description("Optional substring to narrow by type name or description, e.g. 'header', 'status'.")] string? contains = null)
    {
        // Only non-abstract types in the assembly that defines Filter are considered, and they are
        // sorted by type name so the catalog comes out in the same order on each call.
        var filterTypes = typeof(Filter).Assembly.GetTypes()
            .Where(t => !t.IsAbstract && typeof(Filter).IsAssignableFrom(t))
            .OrderBy(t => t.Name);

        var result = new List<object>();

        foreach (var type in filterTypes)
        {
            // A null contains keeps every type. Otherwise a type is kept when its type name or its
            // generic name contains the text, ignoring case. The generic name needs an instance,
            // so a type that cannot be constructed can match only by its type name.
            if (contains != null
                && !type.Name.Contains(contains, StringComparison.OrdinalIgnoreCase)
                && !(TryGenericName(type)?.Contains(contains, StringComparison.OrdinalIgnoreCase) ?? false))
                continue;

            // A row starts with no examples and a null scope, which is what a type gets when
            // TryCreate returns null or throws.
            var examples = new List<JsonNode>();
            var genericName = TryGenericName(type);
            string? scope = null;

            // The catch covers construction, GetExamples and serialization. Examples added and a
            // scope set before a failure are kept in the row.
            try
            {
                // TryCreate builds a new instance, separate from the one TryGenericName built
                // above, and returns null when the type has no public constructor.
                var instance = TryCreate(type);
                if (instance != null)
                {
                    scope = instance.FilterScope.ToString();

                    // At most three examples are kept for each type.
                    foreach (var example in instance.GetExamples().Take(3))
                    {
                        // Examples are serialized with their runtime type and the configuration
                        // serializer options, so properties of subclasses appear in the JSON.
                        var node = JsonSerializer.SerializeToNode(example, example.GetType(), GlobalArchiveOption.ConfigSerializerOptions);
                        // Only the nested "filter" object is trimmed. Nodes of any other shape are
                        // added unchanged.
                        if (node is JsonObject jsonObject && jsonObject["filter"] is JsonObject filterNode)
                            PruneFilterMetadata(filterNode);
                        // The null-forgiving operator only silences the compiler: SerializeToNode
                        // could yield null for a null example, and that null would be added to the
                        // list.
                        examples.Add(node!);
                    }
                }
            }
            catch
            {
                // a filter that cannot be instantiated/serialized is simply documented without examples
            }

            // typeKind is the CLR type name. An empty example list becomes null, so a type without
            // examples has a null examples field rather than an empty array.
            result.Add(new
            {
                typeKind = type.Name,
                genericName,
                scope,
                examples = examples.Count > 0 ? examples : null
            });
        }

        return result;
    }

    // Keys that describe the filter rather than configuring it: they always take their default value, so serializing them
    // adds nothing but tokens. Only genuine configuration (inverted = true, negated = true, pattern =...) is returned.
    private static readonly string[] FilterMetadataKeys =
    [
        "identifier", "filterScope", "autoGeneratedName", "genericName", "shortName", "preMadeFilter",
        "scopeId", "locked", "friendlyName", "category", "common", "description"
    ];

    /// <summary>
    /// Trims a serialized filter in place and recurses into its children, so composite filters are
    /// trimmed at every depth. For example,
    /// {"identifier":"a","inverted":false,"pattern":"x","children":[{"inverted":true,"shortName":"b"}]}
    /// becomes {"pattern":"x","children":[{"inverted":true}]}.
    /// </summary>
    internal static void PruneFilterMetadata(JsonObject filter)
    {
        // Every metadata key is removed whatever its value. Keys that are not present are simply
        // skipped.
        foreach (var key in FilterMetadataKeys)
            filter.Remove(key);

        // inverted is removed only when it is a JSON boolean false. A true value, or a value that
        // is not a boolean, stays.
        if (filter["inverted"] is JsonValue inverted && inverted.TryGetValue<bool>(out var invertedValue) && !invertedValue)
            filter.Remove("inverted");

        // The null-valued keys are first copied into a list with ToList, because removing keys
        // while enumerating the JsonObject itself would invalidate the enumeration.
        foreach (var key in filter.Where(kv => kv.Value is null).Select(kv => kv.Key).ToList())
            filter.Remove(key);

        // Only children that are JSON objects are recursed into. Other array items, or a children
        // value that is not an array, are left as they are.
        if (filter["children"] is JsonArray children)
            foreach (var child in children.OfType<JsonObject>())
                PruneFilterMetadata(child);
    }

    private static string? TryGenericName(Type type)
    {
        // Any exception from the constructor or from the GenericName getter turns into null, so
        // one broken filter type does not stop the catalog.
        try { return TryCreate(type)?.GenericName; }
        catch { return null; }
    }

    /// <summary>
    /// Instantiates a filter type: parameterless constructor when available, otherwise the public constructor with the
    /// fewest parameters filled with placeholders.
    /// </summary>
    private static Filter? TryCreate(Type type)
    {
        // The parameterless constructor is preferred, and any exception it throws reaches the
        // caller.
        var parameterless = type.GetConstructor(Type.EmptyTypes);
        if (parameterless != null)
            return (Filter)parameterless.Invoke(null);

        // Only public instance constructors are considered. When several share the lowest
        // parameter count, the first one that GetConstructors returns wins, and reflection does
        // not guarantee that order.
        var constructor = type.GetConstructors(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
            .OrderBy(c => c.GetParameters().Length)
            .FirstOrDefault();

        if (constructor == null)
            return null;

        // Arguments are filled by parameter type. A string gets "example", a value type gets its
        // default (0, false or the zero enum value), an array gets an empty array, and any other
        // reference type gets null. A constructor that rejects these values throws, and the
        // callers catch that.
        var args = constructor.GetParameters()
            .Select(p => p.ParameterType == typeof(string) ? (object?)"example"
                : p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType)
                : p.ParameterType.IsArray ? Array.CreateInstance(p.ParameterType.GetElementType()!, 0)
                : null)
            .ToArray();

        // The cast to Filter cannot fail, because only types assignable to Filter are passed in.
        return (Filter)constructor.Invoke(args);
    }

    /// <summary>
    /// Authority is written as "host:port", with " (tls)" added for secure authorities; for
    /// example, port 443 on a secure authority gives "host:443 (tls)". RemotePort comes from the
    /// authority's port, not from the remote endpoint. CipherSuite is null when the negotiated
    /// suite is 0, and ALPN is null when empty. The DNS, TCP and TLS times are the gaps between
    /// pairs of timestamps, computed by Diff.
    /// </summary>
    internal static ConnectionSummary ToConnectionSummary(ConnectionInfo connection, int requestCount, bool hasCapture)
    {
        var ssl = connection.SslInfo;

        return new ConnectionSummary
        {
            Id = connection.Id,
            Authority = connection.Authority == null ? null : $"{connection.Authority.HostName}:{connection.Authority.Port}" +
                        (connection.Authority.Secure ? " (tls)" : ""),
            RemoteAddress = connection.RemoteAddress,
            RemotePort = connection.Authority?.Port,
            LocalAddress = connection.LocalAddress,
            LocalPort = connection.LocalPort,
            HttpVersion = connection.HttpVersion,
            TlsProtocol = ssl?.SslProtocol.ToString(),
            CipherSuite = ssl is { NegotiatedCipherSuite: not 0 } ? ssl.NegotiatedCipherSuite.ToString() : null,
            Alpn = string.IsNullOrEmpty(ssl?.NegotiatedApplicationProtocol) ? null : ssl.NegotiatedApplicationProtocol,
            ServerCertificateSubject = ssl?.RemoteCertificateSubject,
            ServerCertificateIssuer = ssl?.RemoteCertificateIssuer,
            ServerCertificateNotAfter = ssl?.RemoteCertificateNotAfter,
            DnsMs = Diff(connection.DnsSolveEnd, connection.DnsSolveStart),
            TcpHandshakeMs = Diff(connection.TcpConnectionOpened, connection.TcpConnectionOpening),
            TlsHandshakeMs = Diff(connection.SslNegotiationEnd, connection.SslNegotiationStart),
            RequestCount = requestCount,
            RawPacketCaptureAvailable = hasCapture
        };
    }

    /// <summary>
    /// Returns null when either timestamp is unset. Otherwise it returns the gap in whole
    /// milliseconds, truncated by the int cast; for example, a start of 10:00:00.000 and an end of
    /// 10:00:00.0457 give 45.
    /// </summary>
    private static int? Diff(DateTime end, DateTime start)
        => end == default || start == default ? null : (int)(end - start).TotalMilliseconds;

    /// <summary>
    /// Returns the value of the first header whose name matches, ignoring case. It returns null
    /// when the headers are null or no header matches, so a duplicate header only ever yields its
    /// first value.
    /// </summary>
    private static string? HeaderValue(IEnumerable<HeaderFieldInfo>? headers, string name)
        => headers == null
            ? null
            : headers.FirstOrDefault(h => h.Name.Span.Equals(name.AsSpan(), StringComparison.OrdinalIgnoreCase))?.Value.ToString();
}
