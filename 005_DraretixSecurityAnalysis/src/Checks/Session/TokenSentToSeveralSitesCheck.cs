/*
 * Reports an Authorization credential presented to a site other than the one where it was first
 * seen. Observe extracts the credential, hashes it with SecretHash.Compute, and keeps, per
 * session, the site of the first host it was sent to. Any later request to a different site is
 * reported with that first site, on every such request. Local and IP hosts are ignored entirely.
 */
using Draretix.SecurityAnalysis.Parsing;

namespace Draretix.SecurityAnalysis.Checks.Session;

/// <summary>
/// The same credential is accepted by several sites: sent back to the one that did not issue it.
/// </summary>
/// <remarks>
/// The baselines live across the whole session, so a token first sent to one site and later presented
/// to another is caught wherever the two requests appear in the capture.
/// </remarks>
public sealed class TokenSentToSeveralSitesCheck : SessionSecurityCheck<TokenSentToSeveralSitesCheck.State>
{
    private const int MinimumCredentialLength = 16;
    private const int MaxTrackedCredentials   = 4096;

    public sealed class State
    {
        public Dictionary<ulong, string> FirstSite { get; } = new();
    }

    public override SecurityCheckDescriptor Descriptor { get; } = new(
        "FXZ-SECRET-003",
        "Same credential sent to several sites",
        SecurityCheckCategory.Secret,
        SecuritySeverity.High,
        SecurityCheckNeeds.RequestHeaders | SecurityCheckNeeds.Session)
    {
        Description =
            "The Authorization header carried the same token or password to a second site. Whoever runs " +
            "that site can replay it against the first one, for as long as the credential is valid.",
        Remediation =
            "Attach the credential only to requests for the API it was issued for: check the host in the " +
            "HTTP client or interceptor that adds the header, and give each API its own token.",
        Cwe = "CWE-522"
    };

    protected override void Observe(ExchangeView exchange, State state, FindingSink sink)
    {
        if (!exchange.TryGetRequestHeader("authorization", out var authorization))
            return;

        if (exchange.IsLocalOrIpHost)
            return;

        var credential = Credential(authorization.Span);

        if (credential.Length < MinimumCredentialLength)
            return;

        var fingerprint = SecretHash.Compute(credential);

        if (!state.FirstSite.TryGetValue(fingerprint, out var firstSite))
        {
            // Beyond MaxTrackedCredentials, new credentials are no longer recorded and so are
            // never reported, while those already recorded keep being checked.
            if (state.FirstSite.Count < MaxTrackedCredentials)
            {
                state.FirstSite[fingerprint] = HostNames.SiteOf(exchange.Host.AsSpan()).ToString();
            }

            return;
        }
        
        // The comparison is by site rather than host and ignores case, so hosts that
        // HostNames.SiteOf maps to the same site never trigger a report.
        if (HostNames.SiteOf(exchange.Host.AsSpan()).Equals(firstSite, StringComparison.OrdinalIgnoreCase))
            return;

        sink.Report(this, FindingEvidence
                .RequestHeader("authorization", authorization, EvidenceRedaction.Secret)
                .WithNote("first sent to " + firstSite), firstSite.AsMemory());
    }

    /// <summary>
    /// Without a space, the whole trimmed value counts as the credential. With one, only the
    /// Bearer, Basic, Token and ApiKey schemes yield the rest of the value, trimmed: "Basic dXNl…"
    /// gives "dXNl…". Any other scheme yields an empty span, which the length check in Observe then
    /// drops.
    /// </summary>
    private static ReadOnlySpan<char> Credential(ReadOnlySpan<char> authorization)
    {
        authorization = authorization.Trim();

        var space = authorization.IndexOf(' ');

        if (space < 0)
            return authorization;

        var scheme = authorization[..space];

        return scheme.Equals("Bearer", StringComparison.OrdinalIgnoreCase) ||
               scheme.Equals("Basic", StringComparison.OrdinalIgnoreCase)  ||
               scheme.Equals("Token", StringComparison.OrdinalIgnoreCase)  ||
               scheme.Equals("ApiKey", StringComparison.OrdinalIgnoreCase)
                ? authorization[(space + 1)..].Trim()
                : default;
    }
}
