/*
 * Reports a 2xx response that is an HTML page, a script or a style sheet and lacks
 * X-Content-Type-Options: nosniff. The check also proposes a rule that sets the header on the
 * host's responses. A header with another value is reported with that value as evidence, and an
 * absent header is reported as missing.
 */
using Draretix.Rules.Actions;
using Draretix.SecurityAnalysis.Parsing;

namespace Draretix.SecurityAnalysis.Checks.Headers;

/// <summary>
/// Reports a script, style sheet or page the browser may reinterpret by guessing its type.
/// </summary>
public sealed class MissingNoSniffCheck : IFixProposer, ISecurityCheck
{
    /// <summary>
    /// This lowercase form serves both for the lookup and as the header name in the evidence.
    /// </summary>
    private const string HeaderName = "x-content-type-options";

    public SecurityFixProposal? ProposeFix(string host, string? key) => new(
        $"Sets X-Content-Type-Options: nosniff on the responses of {host}. A script or style sheet served with "
                 + "the wrong Content-Type stops loading: that is the point of the header.",
        [SecurityFixRules.SetResponseHeader(this, host, "X-Content-Type-Options", "nosniff")]);

    public SecurityCheckDescriptor Descriptor { get; } = new(
        "FXZ-HEADER-003",
        "Missing X-Content-Type-Options: nosniff",
        SecurityCheckCategory.Header,
        SecuritySeverity.Low,
        SecurityCheckNeeds.RequestHeaders | SecurityCheckNeeds.ResponseHeaders)
    {
        Description = "Without nosniff, a browser may guess the type of a response from its content and run as a script or "
                      + "a style sheet something the server declared as another type, such as an uploaded file. Reported on "
                      + "pages, scripts and style sheets only.",
        Remediation = "Send X-Content-Type-Options: nosniff on every response, usually from the web server or a middleware.",
        Cwe = "CWE-693",
        DocumentationUrl = "https://developer.mozilla.org/docs/Web/HTTP/Reference/Headers/X-Content-Type-Options"
    };

    public void Inspect(ExchangeView exchange, FindingSink sink)
    {
        // Only status codes 200 through 299 are judged; redirects, errors and every other status
        // are skipped.
        if (exchange.StatusCode < 200 || exchange.StatusCode >= 300)
            return;

        if (!exchange.IsHtmlDocument && !MediaTypes.IsScriptOrStyle(exchange.ResponseMediaType))
            return;

        if (exchange.TryGetResponseHeader(HeaderName, out var value))
        {
            // The value is trimmed and compared ignoring case, so " NoSniff" passes, while
            // "nosniff; x" or an empty value is reported.
            if (!value.Span.Trim().Equals("nosniff".AsSpan(), StringComparison.OrdinalIgnoreCase))
                sink.Report(this, FindingEvidence.ResponseHeader(HeaderName, value));

            // The method returns in either case, so a header with the wrong value never also
            // produces the missing-header finding.
            return;
        }

        sink.Report(this, FindingEvidence.MissingResponseHeader(HeaderName));
    }
}
