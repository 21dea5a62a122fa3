/*
 * Walks the Set-Cookie headers of the response and reports every cookie that lacks HttpOnly and
 * whose name CookieNames.IsSessionLike accepts. The name is the subject of the finding, and the
 * header is the evidence with the cookie value redacted.
 */
using Draretix.SecurityAnalysis.Parsing;

namespace Draretix.SecurityAnalysis.Checks.Cookies;

/// <summary>
/// A cookie that carries the session, without HttpOnly, can be read by any script running
/// in the page. Cross-site scripting is then enough to take the account over.
/// </summary>
public sealed class SessionCookieWithoutHttpOnlyCheck : ISecurityCheck
{
    public SecurityCheckDescriptor Descriptor { get; } = new(
        "FXZ-COOKIE-002",
        "Session cookie without the HttpOnly attribute",
        SecurityCheckCategory.Cookie, SecuritySeverity.Medium,
        SecurityCheckNeeds.ResponseHeaders)
    {
        Description =
            "Without HttpOnly, any script running in the page can read this cookie, so a " +
            "single cross-site scripting flaw is enough to steal the session. The cookie is " +
            "treated as a session cookie because of its name.",
        Remediation = "Add the HttpOnly attribute to the Set-Cookie header, unless a script of the page really has to read this cookie.",
        Cwe = "CWE-1004",
        DocumentationUrl = "https://developer.mozilla.org/docs/Web/HTTP/Reference/Headers/Set-Cookie#httponly"
    };

    public void Inspect(ExchangeView exchange, FindingSink sink)
    {
        foreach (var setCookie in exchange.SetCookies)
        {
            // The cheap attribute tests run before the name test. A deletion is skipped because
            // clearing a cookie exposes nothing to scripts.
            if (setCookie.HttpOnly || setCookie.IsDeletion)
                continue;

            // Only the name decides whether a cookie counts as a session cookie, so a session
            // cookie with an unrecognised name is never reported.
            if (!CookieNames.IsSessionLike(setCookie.Name.Span))
                continue;

            sink.Report(this, FindingEvidence.ResponseHeader("set-cookie", setCookie.Raw, EvidenceRedaction.CookieValue),
                setCookie.Name);
        }
    }
}
