/*
 * Reports each Set-Cookie header that asks for SameSite=None without Secure, one finding per
 * header, with the cookie name as the subject and the header as evidence with the cookie value
 * redacted.
 */
using Draretix.SecurityAnalysis.Parsing;

namespace Draretix.SecurityAnalysis.Checks.Cookies;

/// <summary>
/// A cookie with SameSite=None has to be secure as well. Browsers reject the
/// combination, so the server thinks the cookie is set while it is
/// simply not sent back.
/// </summary>
public sealed class SameSiteNoneWithoutSecureCheck : ISecurityCheck
{
    public SecurityCheckDescriptor Descriptor { get; } = new(
        "FXZ-COOKIE-004",
        "Cookie with SameSite=None but without Secure",
        SecurityCheckCategory.Cookie, SecuritySeverity.Medium,
        SecurityCheckNeeds.ResponseHeaders)
    {
        Description =
            "Browsers reject a SameSite=None cookie that is not Secure, so this cookie " +
            "is silently dropped and whatever relies on it breaks in cross-site contexts.",
        Remediation = "Add the Secure attribute, or use SameSite=Lax if the cookie is not needed cross-site.",
        DocumentationUrl = "https://developer.mozilla.org/docs/Web/HTTP/Reference/Headers/Set-Cookie#none"
    };

    public void Inspect(ExchangeView exchange, FindingSink sink)
    {
        foreach (var setCookie in exchange.SetCookies)
        {
            // Only SameSite=None counts here. A deletion cookie is skipped too, since a cookie
            // that only clears itself loses nothing when the browser drops it.
            if (setCookie.SameSite != CookieSameSite.None || setCookie.Secure || setCookie.IsDeletion)
                continue;

            sink.Report(this, FindingEvidence.ResponseHeader("set-cookie", setCookie.Raw, EvidenceRedaction.CookieValue),
                setCookie.Name);
        }
    }
}
