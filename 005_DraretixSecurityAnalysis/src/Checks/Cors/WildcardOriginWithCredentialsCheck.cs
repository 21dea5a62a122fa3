/*
 * Reports a response whose Access-Control-Allow-Origin is exactly "*" after trimming while
 * Access-Control-Allow-Credentials grants credentials. Only response headers are read, so the
 * request's Origin plays no part. At most one finding is made per exchange, with the origin header
 * as evidence.
 */
using Draretix.SecurityAnalysis.Parsing;

namespace Draretix.SecurityAnalysis.Checks.Cors;

/// <summary>
/// Reports a response that grants credentialed cross-origin access to everyone.
/// </summary>
/// <remarks>
/// Browsers already refuse the combination of the wildcard and credentials: a response carrying both fails the call.
/// What it shows instead is the server's mistaken notion that "any origin" plus cookies is an answer somebody wants
/// to give. The ordinary visible consequence is a cross-origin request that arrives without its credentials and then
/// fails in a way that looks like CORS misconfiguration, or - when the server answers the caller's own origin rather
/// than a literal "*" - an open door onto an authenticated api.
/// </remarks>
public sealed class WildcardOriginWithCredentialsCheck : ISecurityCheck
{
    public SecurityCheckDescriptor Descriptor { get; } = new(
        "FXZ-CORS-001",
        "CORS allows any origin together with credentials",
        SecurityCheckCategory.Cors,
        SecuritySeverity.Medium,
        SecurityCheckNeeds.ResponseHeaders)
    {
        Description = "The response sends Access-Control-Allow-Origin: * with Access-Control-Allow-Credentials: true. "
                      + "Browsers refuse this pair, so credentialed cross-origin calls fail. It usually means the server is "
                      + "meant to accept any site with cookies, and the common workaround (echoing the caller's origin) "
                      + "lets any website act as the signed-in user.",
        Remediation = "Answer with the exact origin, taken from a list of sites you trust, and add Vary: Origin. "
                      + "Drop Access-Control-Allow-Credentials if the endpoint does not need cookies.",
        Cwe = "CWE-942",
        DocumentationUrl = "https://developer.mozilla.org/docs/Web/HTTP/Guides/CORS#credentialed_requests_and_wildcards"
    };

    public void Inspect(ExchangeView exchange, FindingSink sink)
    {
        if (!exchange.TryGetResponseHeader("access-control-allow-origin", out var allowed))
            return;

        if (!allowed.Span.Trim().SequenceEqual("*".AsSpan()))
            return;

        // CorsHeaders.AllowsCredentials accepts only "true", trimmed and ignoring case, so "false"
        // or a missing header ends the check here.
        if (!CorsHeaders.AllowsCredentials(exchange))
            return;

        sink.Report(this, FindingEvidence.ResponseHeader("access-control-allow-origin", allowed));
    }
}
