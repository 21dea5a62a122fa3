/*
 * Reports each Set-Cookie that states no SameSite mode, skipping cookies that are deletions. The
 * cookie name is the key, and the evidence has the cookie value redacted. Any explicit mode is
 * accepted here.
 */
using Draretix.Rules.Actions;
using Draretix.SecurityAnalysis.Parsing;

namespace Draretix.SecurityAnalysis.Checks.Cookies;

/// <summary>
/// Reports a cookie whose behavior on cross-site requests is left to the browser's default.
/// </summary>
public sealed class CookieWithoutSameSiteCheck : ISecurityCheck
{
    public SecurityCheckDescriptor Descriptor { get; } = new(
        "FXZ-COOKIE-003",
        "Cookie without the SameSite attribute",
        SecurityCheckCategory.Cookie,
        SecuritySeverity.Low,
        SecurityCheckNeeds.ResponseHeaders)
    {
        Description = "Without SameSite, what happens on cross-site requests depends on the browser: some default to Lax, "
                      + "others still send the cookie, which leaves room for cross-site request forgery.",
        Remediation = "Set SameSite=Lax (or Strict) explicitly. Use SameSite=None; Secure only for cookies that must be sent from other sites.",
        Cwe = "CWE-1275",
        DocumentationUrl = "https://developer.mozilla.org/docs/Web/HTTP/Reference/Headers/Set-Cookie#samesitesamesite-value"
    };

    public void Inspect(ExchangeView exchange, FindingSink sink)
    {
        var cookies = exchange.SetCookies;
        for (var i = 0; i < cookies.Length; i++)
        {
            var cookie = cookies[i];
            if (cookie.SameSite != CookieSameSite.Unspecified || cookie.IsDeletion)
                continue;

            // Because the key is the cookie name, two such cookies set in one response give two
            // separate findings.
            sink.Report(this, FindingEvidence.ResponseHeader("set-cookie", cookie.Raw, EvidenceRedaction.CookieValue),
                key: cookie.Name);
        }
    }
}
