/*
 * Reports a credentialed CORS answer that either trusts the null origin or echoes the request's
 * Origin when that origin's host differs from the exchange host. The tests run in this order: an
 * Access-Control-Allow-Origin header must be present, its value must be neither blank nor "*",
 * CorsHeaders.AllowsCredentials must grant credentials, then the null case is checked, then the
 * comparison with the request.
 */
using Draretix.Rules.Actions;
using Draretix.SecurityAnalysis.Parsing;

namespace Draretix.SecurityAnalysis.Checks.Cors;

/// <summary>
/// Reports a CORS answer that repeats a foreign caller's origin while accepting credentials.
/// </summary>
/// <remarks>
/// Repeated on its own it is just how the specification says a server answers when it wants cookies: the repeated
/// origin is what makes the answer differ per caller. The finding is the trust the rest of the pair implies. Reflection
/// only means something next to Access-Control-Allow-Credentials, so a response that does not carry the permission
/// yields nothing - a header with no caller behind it is not evidence of a flaw.
/// </remarks>
public sealed class ReflectedOriginWithCredentialsCheck : ISecurityCheck
{
    public SecurityCheckDescriptor Descriptor { get; } = new(
        "FXZ-CORS-002",
        "CORS allows another origin to call with credentials",
        SecurityCheckCategory.Cors,
        SecuritySeverity.Medium,
        SecurityCheckNeeds.RequestHeaders | SecurityCheckNeeds.ResponseHeaders)
    {
        Description = "The response repeats the Origin of the request, which belongs to another host, and allows credentials: "
                      + "scripts on that origin can call this endpoint as the signed-in user and read the answer. That is "
                      + "fine for a site you trust, and a serious flaw if the server repeats whatever origin it receives. "
                      + "A capture cannot tell the two apart.",
        Remediation = "Check that the server compares the origin with an explicit list of trusted sites instead of echoing it, "
                      + "and never trusts null. Nothing to change if it already does.",
        Cwe = "CWE-942",
        DocumentationUrl = "https://developer.mozilla.org/docs/Web/HTTP/Reference/Headers/Access-Control-Allow-Origin"
    };

    public void Inspect(ExchangeView exchange, FindingSink sink)
    {
        if (!exchange.TryGetResponseHeader("access-control-allow-origin", out var allowed))
            return;

        var granted = allowed.Span.Trim();
        // A blank value or "*" is not a reflection, and the wildcard with credentials is reported
        // by WildcardOriginWithCredentialsCheck, so the same answer is not reported here as well.
        if (granted.IsEmpty || granted.SequenceEqual("*".AsSpan()))
            return;

        if (!CorsHeaders.AllowsCredentials(exchange))
            return;

        var evidence = FindingEvidence.ResponseHeader("access-control-allow-origin", allowed);

        // null is not a host: "https://evil.example" arrives as the null origin when it is embedded with a data: URI or
        // a sandboxed frame. Accepting it accepts every such embedding at once.
        if (granted.Equals("null".AsSpan(), StringComparison.OrdinalIgnoreCase))
        {
            // The null origin is reported without looking at the request, and the method returns
            // so the same answer cannot produce a second finding below.
            sink.Report(this, evidence.WithNote("the null origin is trusted"));
            return;
        }

        // A request without an Origin header, or a granted origin that differs from it (compared
        // trimmed and ignoring case), is not counted as a reflection.
        if (!exchange.TryGetRequestHeader("origin", out var callerOrigin))
            return;

        if (!granted.Equals(callerOrigin.Span.Trim(), StringComparison.OrdinalIgnoreCase))
            return;

        // Reflection of the server's own origin is the ordinary, safe way to answer an API call made from one of its
        // own pages: the same host, so no other site gains anything and no check could object to it.
        if (CorsHeaders.HostOf(granted).Equals(exchange.Host.AsSpan(), StringComparison.OrdinalIgnoreCase))
            return;

        sink.Report(this, evidence);
    }
}
