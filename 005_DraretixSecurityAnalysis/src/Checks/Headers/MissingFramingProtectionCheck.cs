/*
 * Reports an HTML document that sends neither an X-Frame-Options header nor a frame-ancestors
 * directive in any Content-Security-Policy. Either control suppresses the finding, whatever its
 * value. The check also proposes a rule that adds X-Frame-Options: SAMEORIGIN to the host's pages.
 */
using Draretix.Rules.Actions;
using Draretix.SecurityAnalysis.Parsing;

namespace Draretix.SecurityAnalysis.Checks.Headers;

/// <summary>
/// Reports an HTML page no site-side control stops another site from loading inside an iframe (clickjacking).
/// </summary>
public sealed class MissingFramingProtectionCheck : IFixProposer, ISecurityCheck
{
    public SecurityFixProposal? ProposeFix(string host, string? key) => new(
        $"Adds X-Frame-Options: SAMEORIGIN to the pages of {host}. Other sites can no longer show them in a frame.",
        [SecurityFixRules.AddResponseHeader(this, host, "X-Frame-Options", "SAMEORIGIN", pagesOnly: true)]);

    public SecurityCheckDescriptor Descriptor { get; } = new(
        "FXZ-HEADER-004",
        "Page can be framed by any site",
        SecurityCheckCategory.Header,
        SecuritySeverity.Low,
        SecurityCheckNeeds.RequestHeaders | SecurityCheckNeeds.ResponseHeaders)
    {
        Description = "Nothing stops another site from showing this page inside an invisible frame and tricking the user "
                      + "into clicking on it (clickjacking). The page sends neither a frame-ancestors policy nor "
                      + "X-Frame-Options.",
        Remediation = "Send Content-Security-Policy: frame-ancestors 'self' (or 'none'). X-Frame-Options: SAMEORIGIN covers "
                      + "older browsers.",
        Cwe = "CWE-1021",
        DocumentationUrl = "https://developer.mozilla.org/docs/Web/HTTP/Reference/Headers/Content-Security-Policy/frame-ancestors"
    };

    public void Inspect(ExchangeView exchange, FindingSink sink)
    {
        if (!exchange.IsHtmlDocument)
            return;

        // The header only has to be present; its value is not examined.
        if (exchange.HasResponseHeader("x-frame-options"))
            return;

        // Every Content-Security-Policy header is read, and each one may hold several policies,
        // which TryNextPolicy walks one at a time by advancing value.
        foreach (var header in exchange.ResponseHeaders)
        {
            if (!ExchangeView.IsNamed(header, "content-security-policy"))
                continue;

            var value = header.Value.Span;
            while (ContentSecurityPolicy.TryNextPolicy(ref value, out var policy))
            {
                // A frame-ancestors directive in any one policy is enough to return, because its
                // value is discarded and never judged.
                if (ContentSecurityPolicy.TryGetDirective(policy, "frame-ancestors".AsSpan(), out _))
                    return;
            }
        }

        // The evidence names X-Frame-Options as the missing header, and the note records that no
        // policy supplied frame-ancestors either.
        sink.Report(this, FindingEvidence.MissingResponseHeader("x-frame-options")
            .WithNote("and no frame-ancestors directive in a Content-Security-Policy"));
    }
}
