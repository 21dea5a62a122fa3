/*
 * Reports an HTML document whose response carries no Content-Security-Policy header. Any header of
 * that name counts as present, whatever its value. The check also proposes a single rule that adds
 * default-src 'self' to the host's pages.
 */
using Draretix.Rules.Actions;

namespace Draretix.SecurityAnalysis.Checks.Headers;

/// <summary>
/// Reports an HTML page that sends no Content-Security-Policy header at all.
/// </summary>
public sealed class MissingContentSecurityPolicyCheck : IFixProposer, ISecurityCheck
{
    /// <summary>
    /// The key is ignored, so every call returns the same single rule for the host and never null.
    /// </summary>
    public SecurityFixProposal? ProposeFix(string host, string? key) => new(
        $"Adds Content-Security-Policy: default-src 'self' to the pages of {host}. This is the strictest "
                 + "starting point: what the page loads from elsewhere and its inline scripts stop working, and the "
                 + "browser console lists each of them.",
        [SecurityFixRules.AddResponseHeader(this, host, "Content-Security-Policy", "default-src 'self'", pagesOnly: true)]);

    public SecurityCheckDescriptor Descriptor { get; } = new(
        "FXZ-HEADER-001",
        "Page without a Content-Security-Policy",
        SecurityCheckCategory.Header,
        SecuritySeverity.Low,
        SecurityCheckNeeds.RequestHeaders | SecurityCheckNeeds.ResponseHeaders)
    {
        Description = "A content security policy tells the browser which scripts and resources the page may load, which "
                      + "limits the damage of a cross-site scripting flaw. This page sends none in its headers (a report-only "
                      + "policy does not block anything, and a policy set in a meta tag is not visible here).",
        Remediation = "Send a Content-Security-Policy header. Start from default-src 'self' and open only what the page "
                      + "needs; Content-Security-Policy-Report-Only helps to tune it first.",
        Cwe = "CWE-693",
        DocumentationUrl = "https://developer.mozilla.org/docs/Web/HTTP/Guides/CSP"
    };

    public void Inspect(ExchangeView exchange, FindingSink sink)
    {
        // Only HTML documents are judged, so scripts, images and API answers without a policy
        // produce nothing.
        if (!exchange.IsHtmlDocument || exchange.HasResponseHeader("content-security-policy"))
            return;

        // No key is passed, so a page produces at most one finding per exchange.
        sink.Report(this, FindingEvidence.MissingResponseHeader("content-security-policy"));
    }
}
