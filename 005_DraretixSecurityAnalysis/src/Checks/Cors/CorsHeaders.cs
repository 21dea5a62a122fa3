using Draretix.SecurityAnalysis.Parsing;

namespace Draretix.SecurityAnalysis.Checks.Cors;

/// <summary>
/// CORS header values shared by the checks that read them.
/// </summary>
internal static class CorsHeaders
{
    /// <summary>
    /// whether the response carries Access-Control-Allow-Credentials. Various servers set it to "true"
    /// when the caller is allowed to include cookies; any other value is not a grant.
    /// </summary>
    public static bool AllowsCredentials(ExchangeView exchange)
        => exchange.TryGetResponseHeader("access-control-allow-credentials", out var value)
           && value.Span.Trim().Equals("true".AsSpan(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The host of an Origin value. An Origin is a scheme and a host with an optional port and no path, so the
    /// ordinary URL reader gives back the host and does not mistake the port for one.
    /// </summary>
    public static ReadOnlySpan<char> HostOf(ReadOnlySpan<char> origin) => HostNames.OfUrl(origin);
}
