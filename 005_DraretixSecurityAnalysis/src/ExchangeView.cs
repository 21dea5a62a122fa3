/*
 * Gives the security checks one read-only view of a recorded exchange, with case-insensitive
 * header lookup, query and cookie enumeration, the response text and host classification.
 * Set-Cookie headers, JWTs, the HTML-document test, the host tests and the reference time are each
 * computed on first access and cached for the life of the view, so every check sees the same
 * values. FindingSink collects what checks report: Begin fixes the exchange and policy, Report
 * turns evidence into findings with scope and mute status, and End clears that state.
 * SecurityCheckFailure records a check that threw, so the failure is kept rather than lost.
 */
using System.Net;
using System.Runtime.InteropServices;
using Draretix.SecurityAnalysis.Parsing;

namespace Draretix.SecurityAnalysis;

/// <summary>
/// Read-only view of one exchange under analysis, with header helpers the checks share.
/// </summary>
public sealed class ExchangeView
{
    /// <summary>
    /// Header lists are read through HeaderSource so that arrays and Lists are exposed as spans
    /// without copying, and any other sequence is copied once.
    /// </summary>
    private readonly HeaderSource _requestHeaders;
    private readonly HeaderSource _responseHeaders;

    private List<SetCookieInfo>? _setCookies;
    private bool _setCookiesParsed;

    private List<JwtInfo>? _jwts;
    private bool _jwtsParsed;

    private bool? _isHtmlDocument;

    private bool? _isLocalOrIpHost;
    private bool? _isLoopbackHost;
    private DateTime? _referenceTimeUtc;

    public ExchangeView(ExchangeInfo exchange, ConnectionInfo? connection, SecurityAnalysisOptions options)
    {
        Exchange = exchange;
        Connection = connection;
        Options = options;

        // Lifted once per view and shared by every header lookup.
        _requestHeaders = new HeaderSource(exchange.RequestHeader?.Headers);
        _responseHeaders = new HeaderSource(exchange.ResponseHeader?.Headers);
    }

    public ExchangeInfo Exchange { get; }

    public ConnectionInfo? Connection { get; }

    public SecurityAnalysisOptions Options { get; }

    /// <summary>The session this exchange belongs to, when it was read through one.</summary>
    public SecuritySession? Session { get; init; }

    internal FindingPolicy? Policy { get; init; }

    public ExchangeBodies? Bodies { get; init; }

    /// <summary>
    /// Returns default when there are no bodies, no response, or a non-text media type. Otherwise
    /// it passes the full content-type, parameters included, so the charset can choose the
    /// decoding.
    /// </summary>
    public ReadOnlyMemory<char> ResponseBodyText
    {
        get
        {
            if (Bodies is null || !HasResponse || !MediaTypes.IsText(ResponseMediaType))
                return default;

            TryGetResponseHeader("content-type", out var contentType);
            return Bodies.GetResponseText(contentType.Span);
        }
    }

    /// <summary>True when the finding policy declares a scope.</summary>
    public bool HasDeclaredScope => Policy is { HasScope: true };

    /// <summary>
    /// With no policy, every host counts as in scope.
    /// </summary>
    public bool IsInScope(string host)
    {
        return Policy?.IsInScope(host) ?? true;
    }

    public string Host => Exchange.KnownAuthority;

    public bool Secure => Exchange.Secure;

    public bool HasResponse => Exchange.ResponseHeader is not null;

    public int StatusCode => Exchange.ResponseHeader?.StatusCode ?? 0;

    public ReadOnlySpan<char> Method
    {
        get
        {
            var requestHeader = Exchange.RequestHeader;
            return requestHeader is null ? default : requestHeader.Method.Span;
        }
    }

    public ReadOnlyMemory<char> PathAndQuery => Exchange.RequestHeader?.Path ?? default;

    public QueryParameterEnumerator QueryParameters => new(PathAndQuery);

    public ReadOnlySpan<HeaderFieldInfo> RequestHeaders => _requestHeaders.Span;

    public ReadOnlySpan<HeaderFieldInfo> ResponseHeaders => _responseHeaders.Span;

    public RequestCookieEnumerator RequestCookies => new(RequestHeaders);

    /// <summary>
    /// Caches its value, so an exchange with no receive time keeps the first UtcNow reading on
    /// later calls instead of drifting.
    /// </summary>
    public DateTime ReferenceTimeUtc
    {
        // Normalised to UTC so the same exchange renders the same value on every machine.
        get => _referenceTimeUtc ??= Exchange.Metrics?.ReceivedFromProxy is { } receivedAt && receivedAt != default
            ? ToUtc(receivedAt)
            : DateTime.UtcNow;
    }

    /// <summary>
    /// Set-Cookie response headers, parsed once and shared by every check and analyzer
    /// that looked at this exchange.
    /// </summary>
    public ReadOnlySpan<SetCookieInfo> SetCookies
    {
        // Until a Set-Cookie parses, the cached list stays null, and CollectionsMarshal.AsSpan of
        // null gives an empty span rather than throwing.
        get
        {
            if (!_setCookiesParsed)
            {
                _setCookies = ParseSetCookies();
                _setCookiesParsed = true;
            }

            return CollectionsMarshal.AsSpan(_setCookies);
        }
    }

    /// <summary>
    /// Built from the authorization header, then request cookies, then Set-Cookie headers, in that
    /// order.
    /// </summary>
    public ReadOnlySpan<JwtInfo> Jwts
    {
        get
        {
            if (!_jwtsParsed)
            {
                _jwts = FindJwts();
                _jwtsParsed = true;
            }

            return CollectionsMarshal.AsSpan(_jwts);
        }
    }

    /// <summary>Response media type without parameters, e.g. "text/html".</summary>
    public ReadOnlySpan<char> ResponseMediaType =>
        TryGetResponseHeader("content-type", out var contentType) ? MediaTypes.WithoutParameters(contentType.Span) : default;

    /// <summary>Request media type without parameters, e.g. "application/json".</summary>
    public ReadOnlySpan<char> RequestMediaType =>
        TryGetRequestHeader("content-type", out var contentType) ? MediaTypes.WithoutParameters(contentType.Span) : default;

    /// <summary>
    /// True for a navigation to an HTML document rather than an API or resource response.
    /// Checks about framing and referrer behaviour only mean something for these.
    /// </summary>
    public bool IsHtmlDocument => _isHtmlDocument ??= ComputeIsHtmlDocument();

    /// <summary>
    /// An empty host also counts as local here. The loopback test below treats an empty host as not
    /// loopback.
    /// </summary>
    public bool IsLocalOrIpHost => _isLocalOrIpHost ??= ComputeIsLocalOrIpHost(Host);

    public bool IsLoopbackHost => _isLoopbackHost ??= ComputeIsLoopbackHost(Host);

    public bool IsMethod(string method)
    {
        return Method.Equals(method.AsSpan(), StringComparison.OrdinalIgnoreCase);
    }

    public bool TryGetRequestHeader(string name, out ReadOnlyMemory<char> value)
    {
        return TryGetHeader(RequestHeaders, name, out value);
    }

    public bool TryGetResponseHeader(string name, out ReadOnlyMemory<char> value)
    {
        return TryGetHeader(ResponseHeaders, name, out value);
    }

    public bool HasRequestHeader(string name)
    {
        return TryGetHeader(RequestHeaders, name, out _);
    }

    public bool HasResponseHeader(string name)
    {
        return TryGetHeader(ResponseHeaders, name, out _);
    }

    public static bool IsNamed(HeaderFieldInfo header, string name)
    {
        // Comparing lengths first rejects most names without a character-by-character compare.
        return header.Name.Length == name.Length &&
               header.Name.Span.Equals(name.AsSpan(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Normalises the clock a datetime was read with to UTC. DateTime is not
    /// context-free: a Local value renders with its wall-clock time, so the same
    /// exchange would otherwise give a different key on a machine in another timezone.
    /// </summary>
    internal static DateTime ToUtc(DateTime value)
    {
        // Unspecified values are relabelled as UTC without shifting the clock. Local values are
        // converted.
        return value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : DateTime.SpecifyKind(value, DateTimeKind.Utc);
    }

    private static bool TryGetHeader(ReadOnlySpan<HeaderFieldInfo> headers, string name, out ReadOnlyMemory<char> value)
    {
        // Returns the first matching header only, so a repeated header's later values are never
        // seen through this lookup.
        foreach (var header in headers)
        {
            if (IsNamed(header, name))
            {
                value = header.Value;
                return true;
            }
        }

        value = default;
        return false;
    }

    private List<SetCookieInfo>? ParseSetCookies()
    {
        List<SetCookieInfo>? cookies = null;

        foreach (var header in ResponseHeaders)
        {
            // Set-Cookie values that fail to parse are skipped, with no error.
            if (IsNamed(header, "set-cookie") && SetCookieInfo.TryParse(header.Value, out var cookie))
                (cookies ??= []).Add(cookie);
        }

        return cookies;
    }

    private List<JwtInfo>? FindJwts()
    {
        List<JwtInfo>? jwts = null;

        if (TryGetRequestHeader("authorization", out var authorization))
        {
            var span = authorization.Span;
            // Drops the scheme before the first space, so "Bearer abc.def.ghi" yields
            // "abc.def.ghi". A value with no space is taken whole.
            var space = span.IndexOf(' ');
            var token = (space < 0 ? authorization : authorization[(space + 1)..]).Trim();

            AddJwt(ref jwts, token, FindingEvidence.RequestHeader("authorization", authorization, EvidenceRedaction.Secret), "authorization".AsMemory());
        }

        foreach (var cookie in RequestCookies)
        {
            AddJwt(ref jwts, cookie.Value, FindingEvidence.RequestHeader("cookie", cookie.Pair, EvidenceRedaction.CookieValue), cookie.Name);
        }

        foreach (var cookie in SetCookies)
        {
            AddJwt(ref jwts, cookie.Value, FindingEvidence.ResponseHeader("set-cookie", cookie.Raw, EvidenceRedaction.CookieValue), cookie.Name);
        }

        return jwts;
    }

    private static void AddJwt(ref List<JwtInfo>? jwts, ReadOnlyMemory<char> token, FindingEvidence source, ReadOnlyMemory<char> sourceKey)
    {
        // The cheap LooksLikeJwt test runs first, so full parsing is only tried on token-shaped
        // values.
        if (JwtInfo.LooksLikeJwt(token.Span) && JwtInfo.TryParse(token, source, sourceKey, out var jwt))
            (jwts ??= new List<JwtInfo>(1)).Add(jwt);
    }

    private bool ComputeIsHtmlDocument()
    {
        // Redirects, 304s, errors and non-HTML bodies are never documents. For example, a 304 with
        // text/html gives false.
        if (StatusCode is < 200 or > 299 || !MediaTypes.IsHtml(ResponseMediaType))
            return false;

        // Without Sec-Fetch-Dest the client sends no fetch metadata, so the response
        // is taken as a document.
        return !TryGetRequestHeader("sec-fetch-dest", out var dest)
               || dest.Span.Trim().Equals("document", StringComparison.OrdinalIgnoreCase)
               || dest.Span.Trim().Equals("iframe", StringComparison.OrdinalIgnoreCase)
               || dest.Span.Trim().Equals("frame", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsLocalhostName(string host)
    {
        return host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
               || host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase);
    }

    private static bool ComputeIsLocalOrIpHost(string host)
    {
        if (string.IsNullOrEmpty(host) || IsLocalhostName(host))
            return true;

        return IPAddress.TryParse(host.AsSpan().Trim("[]"), out _);
    }

    private static bool ComputeIsLoopbackHost(string host)
    {
        if (string.IsNullOrEmpty(host))
            return false;

        if (IsLocalhostName(host))
            return true;

        return IPAddress.TryParse(host.AsSpan().Trim("[]"), out var address) && IPAddress.IsLoopback(address);
    }

    /// <summary>
    /// Header list held as an array or a List so it can be read as a span.
    /// </summary>
    private readonly struct HeaderSource
    {
        /// <summary>
        /// At most one of these is set. When both are null, Span is empty because AsSpan of a null
        /// List yields an empty span.
        /// </summary>
        private readonly HeaderFieldInfo[]? _array;
        private readonly List<HeaderFieldInfo>? _list;

        public HeaderSource(IEnumerable<HeaderFieldInfo>? headers)
        {
            if (headers is null)
                return;

            if (headers is HeaderFieldInfo[] array)
            {
                _array = array;
                return;
            }

            if (headers is List<HeaderFieldInfo> list)
            {
                _list = list;
                return;
            }

            _array = headers.ToArray();
        }

        /// <summary>
        /// Both branches read the caller's own collection, so the span shows that storage as it is
        /// at each access.
        /// </summary>
        public ReadOnlySpan<HeaderFieldInfo> Span => _array is not null ? _array : CollectionsMarshal.AsSpan(_list);
    }
}

/// <summary>Mutable collection the checks write their findings and failures to.</summary>
public sealed class FindingSink
{
    private readonly List<SecurityFinding> _findings = new();
    private List<SecurityCheckFailure>? _failures;

    // Per-exchange state, set by Begin and cleared by End.
    private ExchangeView? _exchange;
    private FindingPolicy? _policy;
    private bool? _inScope;

    public IReadOnlyList<SecurityFinding> Findings => _findings;

    public IReadOnlyList<SecurityCheckFailure> Failures => _failures ?? (IReadOnlyList<SecurityCheckFailure>) [];

    public void Clear()
    {
        _findings.Clear();
        _failures?.Clear();
    }

    public void Report(ISecurityCheck check, FindingEvidence evidence,
        ReadOnlyMemory<char> key = default, SecuritySeverity? severity = null,
        string? responsibleHost = null)
    {
        // Guards the order Begin, Inspect, End: outside that window there is no exchange or policy
        // to attach.
        if (_exchange is null || _policy is null)
            throw new InvalidOperationException("Report must be called from ISecurityCheck.Inspect.");

        var descriptor = check.Descriptor;
        var host = _exchange.Host;

        // The host is fixed for the duration of one Inspect, so one scope lookup
        // serves every finding it produces.
        bool inScope;

        // A responsibleHost bypasses the cached scope and is checked on each call. The mute lookup
        // still uses the exchange host.
        if (responsibleHost is null)
        {
            if (_inScope is not { } known)
            {
                known = _policy.IsInScope(host);
                _inScope = known;
            }

            inScope = known;
        }
        else
        {
            inScope = _policy.IsInScope(responsibleHost);
        }

        var intrinsicSeverity = severity ?? descriptor.DefaultSeverity;
        // Out-of-scope findings keep their intrinsic severity, but their reported severity drops
        // to Info.
        var reportedSeverity = inScope ? intrinsicSeverity : SecuritySeverity.Info;
        var muteLevel = _policy.MuteLevelOf(host, descriptor.Id, key.Span);

        _findings.Add(new SecurityFinding(descriptor, _exchange.Exchange.Id, host, reportedSeverity,
            intrinsicSeverity, key, evidence, thirdParty: !inScope, muteLevel));
    }

    internal void Begin(ExchangeView exchange, FindingPolicy policy)
    {
        _exchange = exchange;
        _policy = policy;
        // Clears the cached scope so the next exchange's host gets its own lookup.
        _inScope = null;
    }

    internal void End()
    {
        _exchange = null;
        _policy = null;
    }

    /// <summary>
    /// Needs no Begin, so it can record a failure after End has already cleared the exchange state.
    /// </summary>
    internal void ReportFailure(ISecurityCheck check, int exchangeId, Exception exception)
    {
        (_failures ??= []).Add(new SecurityCheckFailure(check.Descriptor.Id, exchangeId, exception));
    }
}

/// <summary>A check that threw while inspecting an exchange, recorded instead of dropped.</summary>
public sealed record SecurityCheckFailure(string CheckId, int ExchangeId, Exception Exception);
