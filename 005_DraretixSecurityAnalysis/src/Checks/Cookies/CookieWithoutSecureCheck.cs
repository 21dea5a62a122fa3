/*
 * Reports each cookie set over a secure connection without the Secure attribute, skipping cookies
 * that are deletions. The cookie name is the key, and the evidence has the cookie value redacted.
 */
using Draretix.Rules.Actions;
using Draretix.SecurityAnalysis.Parsing;

namespace Draretix.SecurityAnalysis.Checks.Cookies;

/// <summary>
/// Reports a cookie served over TLS that can still travel in clear text.
/// </summary>
public sealed class CookieWithoutSecureCheck : ISecurityCheck
{
    public SecurityCheckDescriptor Descriptor { get; } = new(
        "FXZ-COOKIE-001",
        "Cookie set over HTTPS without the Secure attribute",
        SecurityCheckCategory.Cookie,
        SecuritySeverity.Medium,
        SecurityCheckNeeds.ResponseHeaders)
    {
        Description = "Without Secure, the browser also sends this cookie over plain HTTP, where anyone on the network path can read it.",
        Remediation = "Add the Secure attribute to the Set-Cookie header.",
        Cwe = "CWE-614",
        DocumentationUrl = "https://developer.mozilla.org/docs/Web/HTTP/Reference/Headers/Set-Cookie#secure"
    };

    public void Inspect(ExchangeView exchange, FindingSink sink)
    {
        // Over plain HTTP the protection is impossible whatever is said here, so reporting would be noise.
        if (!exchange.Secure)
            return;

        var cookies = exchange.SetCookies;
        for (var i = 0; i < cookies.Length; i++)
        {
            var cookie = cookies[i];
            // A cookie already marked Secure passes, and so does a deletion even when it lacks
            // Secure.
            if (cookie.Secure || cookie.IsDeletion)
                continue;

            // One finding per offending cookie, so a response that sets three cookies without
            // Secure yields three findings.
            sink.Report(this, FindingEvidence.ResponseHeader("set-cookie", cookie.Raw, EvidenceRedaction.CookieValue),
                key: cookie.Name);
        }
    }
}
