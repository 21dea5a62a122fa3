/*
 * Reports a successful GET whose Cache-Control lets a shared cache keep it, whose media type
 * MediaTypes.IsUserData accepts, and whose request carried credentials, unless Vary separates
 * users. Inspect is a chain of early returns that puts the header tests before the cookie and Vary
 * scans, with HasSessionCookie and VariesOnCredentials as the last filters. It makes at most one
 * finding per exchange, with the Cache-Control header as evidence.
 */
using Draretix.SecurityAnalysis.Parsing;

namespace Draretix.SecurityAnalysis.Checks.Cache;

/// <summary>
/// An answer that carries authenticated data and that a shared cache may store in the
/// open. Once a CDN or a shared proxy holds one user's page, the next user
/// may get it.
/// </summary>
public sealed class CacheableAuthenticatedResponseCheck : ISecurityCheck
{
    public SecurityCheckDescriptor Descriptor { get; } = new(
        "FXZ-CACHE-001",
        "Authenticated response can be stored by shared caches",
        SecurityCheckCategory.Cache, SecuritySeverity.Medium,
        SecurityCheckNeeds.RequestHeaders | SecurityCheckNeeds.ResponseHeaders)
    {
        Description =
            "The request was authenticated (Authorization header or session cookie) and the " +
            "answer, a page or API data, is marked as storable by shared caches such as a CDN " +
            "or a company proxy. The cache may then serve one user's data to another.",
        Remediation =
            "Send Cache-Control: private (or no-store for sensitive data) on responses that " +
            "depend on who is asking. Keep public caching for content that is the same for everyone.",
        Cwe = "CWE-524",
        DocumentationUrl = "https://developer.mozilla.org/docs/Web/HTTP/Reference/Headers/Cache-Control"
    };

    public void Inspect(ExchangeView exchange, FindingSink sink)
    {
        if (exchange.StatusCode != 200 || !exchange.IsMethod("GET"))
            return;

        if(!exchange.TryGetResponseHeader("cache-control", out var cacheControlValue))
            return;

        var cacheControl = cacheControlValue.Span;
        
        // Each of these directives keeps the answer out of storage, keeps it per user or forces
        // revalidation, so the exchange is dropped before the storability tests.
        if (HeaderDirectives.Has(cacheControl, ',', "private".AsSpan())
            || HeaderDirectives.Has(cacheControl, ',', "no-store".AsSpan())
            || HeaderDirectives.Has(cacheControl, ',', "no-cache".AsSpan()))
            return;

        // Public means the public directive or a positive s-maxage, so s-maxage=0 is not public.
        // Separately, max-age=600 makes cachedForAWhile true, while max-age=0 does not.
        var publicResponse = HeaderDirectives.Has(cacheControl, ',', "public".AsSpan())
                             || (HeaderDirectives.TryGetSeconds(cacheControl, ',', "s-maxage".AsSpan(), out var shared) && shared > 0);
        var cachedForAWhile = HeaderDirectives.TryGetSeconds(cacheControl, ',', "max-age".AsSpan(), out var maxAge) && maxAge > 0;
        if (!publicResponse && !cachedForAWhile)
            return;

        if (!MediaTypes.IsUserData(exchange.ResponseMediaType))
            return;

        // A shared cache does not store an answer to a request with Authorization unless the
        // answer is explicitly public, so with that header only publicResponse counts. Without it,
        // a session-like request cookie marks the request as authenticated, and plain max-age is
        // enough.
        var authenticated = exchange.HasRequestHeader("authorization") ? publicResponse : HasSessionCookie(exchange);
        if (!authenticated || VariesOnCredentials(exchange))
            return;

        sink.Report(this, FindingEvidence.ResponseHeader("cache-control", cacheControlValue));
    }

    private static bool HasSessionCookie(ExchangeView exchange)
    {
        foreach (var cookie in exchange.RequestCookies)
        {
            if (CookieNames.IsSessionLike(cookie.Name.Span))
                return true;
        }

        return false;
    }

    private static bool VariesOnCredentials(ExchangeView exchange)
    {
        foreach (var header in exchange.ResponseHeaders)
        {
            // Every Vary header is read, since a response may carry several. Vary: * or a token
            // naming cookie or authorization keeps users apart in the cache.
            if (!ExchangeView.IsNamed(header, "vary")) continue;
            var value = header.Value.Span;
            if (HeaderDirectives.HasToken(value, "cookie".AsSpan())
                || HeaderDirectives.HasToken(value, "authorization".AsSpan())
                || HeaderDirectives.HasToken(value, "*".AsSpan()))
                return true;
        }

        return false;
    }
}
