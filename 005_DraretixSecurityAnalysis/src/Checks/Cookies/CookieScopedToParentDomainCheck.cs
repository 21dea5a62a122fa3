/*
 * Reports each Set-Cookie whose Domain attribute names a proper parent of the exchange host, which
 * means the cookie also reaches sibling hosts. Cookies without a Domain and cookies that are
 * deletions are skipped. Each report is keyed by the cookie name, and the evidence has the cookie
 * value redacted.
 */
using Draretix.Rules.Actions;
using Draretix.SecurityAnalysis.Parsing;

namespace Draretix.SecurityAnalysis.Checks.Cookies;

/// <summary>
/// Reports a cookie that the browser will send to other hosts beneath a registrable domain.
/// </summary>
public sealed class CookieScopedToParentDomainCheck : ISecurityCheck
{
    public SecurityCheckDescriptor Descriptor { get; } = new(
        "FXZ-COOKIE-005",
        "Cookie scoped to a parent domain",
        SecurityCheckCategory.Cookie,
        SecuritySeverity.Low,
        SecurityCheckNeeds.ResponseHeaders)
    {
        Description = "The Domain attribute makes the browser send this cookie to the parent domain and all of its "
                      + "subdomains, so any other site hosted there receives it and can overwrite it.",
        Remediation = "Drop the Domain attribute so the cookie stays on the host that set it, unless sharing it across "
                      + "subdomains is intended.",
        Cwe = "CWE-1275",
        DocumentationUrl = "https://developer.mozilla.org/docs/Web/HTTP/Reference/Headers/Set-Cookie#domaindomain-value"
    };

    public void Inspect(ExchangeView exchange, FindingSink sink)
    {
        var cookies = exchange.SetCookies;
        for (var i = 0; i < cookies.Length; i++)
        {
            var cookie = cookies[i];
            if (cookie.Domain.IsEmpty || cookie.IsDeletion)
                continue;

            if (!IsParentOf(cookie.Domain.Span, exchange.Host))
                continue;

            sink.Report(this, FindingEvidence.ResponseHeader("set-cookie", cookie.Raw, EvidenceRedaction.CookieValue),
                key: cookie.Name);
        }
    }

    /// <summary>
    /// A Domain is only a parent when the host runs past it: example.com is not a parent of example.com.evil.com,
    /// which browsers reject, and a Domain equal to the host itself is ignored.
    /// </summary>
    private static bool IsParentOf(ReadOnlySpan<char> cookieDomain, string host)
    {
        // The leading dot is dropped first. Example: Domain .example.com with host app.example.com
        // leaves example.com (11 characters); the host is 15 characters long, ends with it, and
        // host[3] is a dot, so it is a parent. Host badexample.com fails because host[2] is 'd',
        // and host example.com fails the length test.
        var parent = cookieDomain.TrimStart('.');
        if (parent.IsEmpty || host.Length <= parent.Length + 1)
            return false;

        if (!host.AsSpan().EndsWith(parent, StringComparison.OrdinalIgnoreCase))
            return false;

        return host[host.Length - parent.Length - 1] == '.';
    }
}
