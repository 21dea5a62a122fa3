/*
 * Reports query parameters of a cross-site Referer that hold a credential, judged by the parameter
 * name, by JWT shape, or by matching a bearer token or session-like cookie value seen earlier in
 * the session. Observe runs Inspect before Learn, so each exchange is checked only against secrets
 * learned from earlier exchanges. It then adds the exchange's own bearer token and session-like
 * cookies to the per-session set. The set holds only hashes from SecretHash.Compute, never the raw
 * values.
 */
using Draretix.SecurityAnalysis.Parsing;

namespace Draretix.SecurityAnalysis.Checks.Session;

/// <summary>
/// A page whose URL carries a secret sent that URL to another site, attached to its request.
/// </summary>
/// <remarks>
/// A credential with an innocuous name, or a token or session cookie value seen elsewhere in the capture,
/// attached to a page of yours and handed to a site you do not control. What is measured is the
/// credential being there and being used.
/// </remarks>
public sealed class SecretLeakedThroughRefererCheck : SessionSecurityCheck<SecretLeakedThroughRefererCheck.State>
{
    /// <summary>
    /// Values shorter than this are never considered, whatever the parameter name.
    /// </summary>
    private const int MinimumNamedValueLength = 8;
    /// <summary>
    /// Shorter values are neither learned nor matched against the learned set.
    /// </summary>
    private const int MinimumKnownSecretLength = 16;
    /// <summary>
    /// Once the set holds this many hashes, Learn adds no more; hashes already held keep matching.
    /// </summary>
    private const int MaxTrackedSecrets = 4096;

    public sealed class State
    {
        public HashSet<ulong> Secrets { get; } = new();
    }

    public override SecurityCheckDescriptor Descriptor { get; } = new(
        "FXZ-LEAK-002",
        "Credential sent to another site in the Referer",
        SecurityCheckCategory.Leak,
        SecuritySeverity.High,
        SecurityCheckNeeds.RequestHeaders | SecurityCheckNeeds.Session)
    {
        Description =
            "A page whose URL holds a token or a session identifier loaded something from another site, " +
            "and the browser sent that URL along in the Referer header. The other site now has the " +
            "credential.",
        Remediation =
            "Keep credentials out of URLs. Until then, send Referrer-Policy: strict-origin-when-cross-origin " +
            "(or no-referrer) on the pages concerned so the query string is not passed on.",
        Cwe              = "CWE-598",
        DocumentationUrl = "https://developer.mozilla.org/en-US/docs/Web/HTTP/Headers/Referrer-Policy"
    };

    protected override void Observe(ExchangeView exchange, State state, FindingSink sink)
    {
        Inspect(exchange, state, sink);
        Learn(exchange, state);
    }

    private void Inspect(ExchangeView exchange, State state, FindingSink sink)
    {
        if (!exchange.TryGetRequestHeader("referer", out var referer))
            return;

        // A Referer without a query string has no parameters to leak.
        if (referer.Span.IndexOf('?') < 0)
            return;

        var from = HostNames.OfUrl(referer.Span);

        // Only referring pages on a different site from the requested host count, and a Referer
        // yielding no host is skipped.
        if (from.IsEmpty || HostNames.SameSite(from, exchange.Host.AsSpan()))
            return;

        string? referringHost = null;

        // Each parameter is judged separately and reported under its own name, so one Referer can
        // produce several findings.
        foreach (var parameter in new QueryParameterEnumerator(referer))
        {
            var value = parameter.Value.Span;

            if (value.Length < MinimumNamedValueLength)
                continue;

            string? why = null;

            if (SecretNames.IsTokenParameter(parameter.Name.Span) || JwtInfo.LooksLikeJwt(value))
            {
                why = "a credential";
            }
            else if (value.Length >= MinimumKnownSecretLength &&
                     state.Secrets.Contains(SecretHash.Compute(value)))
            {
                why = "a token or session cookie value used in this capture";
            }

            if (why == null)
                continue;

            // Holds the referring page's site, built as a string once per Referer and only when a
            // first finding needs it.
            referringHost ??= from.ToString();

            sink.Report(this, FindingEvidence
                    .RequestHeader("referer", parameter.Value, EvidenceRedaction.Secret)
                    .WithNote($"parameter '{parameter.Name}' of a page of {referringHost}, {why}"),
                parameter.Name, responsibleHost: referringHost);
        }
    }

    private static void Learn(ExchangeView exchange, State state)
    {
        if (state.Secrets.Count >= MaxTrackedSecrets)
            return;

        if (exchange.TryGetRequestHeader("authorization", out var authorization))
        {
            var span = authorization.Span.Trim();
            var space = span.IndexOf(' ');

            // Only the "Bearer" scheme is learned here; for "Bearer abc…" the text after the first
            // space, trimmed, is added.
            if (space >= 0 && span[..space].Equals("Bearer", StringComparison.OrdinalIgnoreCase))
                Add(state, span[(space + 1)..].Trim());
        }

        foreach (var cookie in exchange.RequestCookies)
        {
            if (CookieNames.IsSessionLike(cookie.Name.Span))
                Add(state, cookie.Value.Span);
        }

        foreach (var cookie in exchange.SetCookies)
        {
            if (CookieNames.IsSessionLike(cookie.Name.Span))
                Add(state, cookie.Value.Span);
        }
    }

    private static void Add(State state, ReadOnlySpan<char> secret)
    {
        if (secret.Length >= MinimumKnownSecretLength)
            state.Secrets.Add(SecretHash.Compute(secret));
    }
}
