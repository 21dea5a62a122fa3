/*
 * One shared list of check instances, grouped by area, forms the default set for every
 * SecurityAnalyzer built without an explicit list. The grouping here is only for reading: the
 * analyzer routes each check to its phase from its descriptor's needs, not from its place in this
 * list.
 */
namespace Draretix.SecurityAnalysis;

using System.Collections.Generic;

/// <summary>
/// The built-in catalog.
///
/// Adding a check : write the class, then append one line here.
/// </summary>
public static class SecurityCheckCatalog
{
    /// <summary>
    /// Each entry is a single instance reused by every analyzer that takes this default;
    /// SecuritySession keys per-check state by that instance, so a session check finds its own
    /// state again on later exchanges. Checks run in this order within their phase, and a user
    /// disables one by listing its descriptor Id in DisabledChecks, not by its position here.
    /// </summary>
    public static IReadOnlyList<ISecurityCheck> All { get; } = new ISecurityCheck[]
    {
        // Transport
        new Checks.Transport.CredentialsOverPlainHttpCheck(),
        new Checks.Transport.MissingHstsCheck(),
        new Checks.Transport.ShortHstsMaxAgeCheck(),
        new Checks.Transport.DataPostedOverPlainHttpCheck(),

        // TLS
        new Checks.Tls.ObsoleteTlsVersionCheck(),
        new Checks.Tls.WeakCipherSuiteCheck(),
        new Checks.Tls.CertificateExpiryCheck(),

        // Cookies
        new Checks.Cookies.CookieWithoutSecureCheck(),
        new Checks.Cookies.SessionCookieWithoutHttpOnlyCheck(),
        new Checks.Cookies.CookieWithoutSameSiteCheck(),
        new Checks.Cookies.SameSiteNoneWithoutSecureCheck(),
        new Checks.Cookies.CookieScopedToParentDomainCheck(),

        // Secrets
        new Checks.Secrets.TokenInUrlCheck(),
        new Checks.Secrets.PasswordInUrlCheck(),

        // JWT
        new Checks.Jwt.JwtWithoutSignatureCheck(),
        new Checks.Jwt.JwtLifetimeCheck(),

        // CORS
        new Checks.Cors.WildcardOriginWithCredentialsCheck(),
        new Checks.Cors.ReflectedOriginWithCredentialsCheck(),

        // Headers
        new Checks.Headers.MissingContentSecurityPolicyCheck(),
        new Checks.Headers.UnsafeScriptPolicyCheck(),
        new Checks.Headers.MissingNoSniffCheck(),
        new Checks.Headers.MissingFramingProtectionCheck(),

        // Information leakage
        new Checks.Leak.VersionBannerCheck(),

        // Caching
        new Checks.Cache.CacheableAuthenticatedResponseCheck(),

        // Session tokens (across several exchanges, per client)
        new Checks.Session.TokenSentToSeveralSitesCheck(),
        new Checks.Session.SecretLeakedThroughRefererCheck(),
        new Checks.Session.SessionCookieNotRotatedCheck(),
        new Checks.Session.ThirdPartyHostCheck(),

        // Content (cached response bodies)
        new Checks.Body.SecretInResponseBodyCheck(),
        new Checks.Body.StackTraceInResponseCheck(),
        new Checks.Body.ScriptWithoutIntegrityCheck(),
        new Checks.Body.MixedContentCheck(),
    };
}
