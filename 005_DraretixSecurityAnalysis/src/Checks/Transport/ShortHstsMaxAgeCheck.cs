/*
 * Reads max-age from the Strict-Transport-Security header of responses with Secure true. It
 * reports the header when max-age is missing or invalid, or when it is below 15552000 seconds.
 * Unlike MissingHstsCheck, it looks at every such response and not only at HTML documents. Its
 * proposed rule sets the header to a one-year max-age, replacing the value the server sent.
 */
using Draretix.Rules;
using Draretix.SecurityAnalysis.Parsing;

namespace Draretix.SecurityAnalysis.Checks.Transport;

/// <summary>
/// Strict-Transport-Security with a max-age below six months.
/// </summary>
public sealed class ShortHstsMaxAgeCheck : IFixProposer, ISecurityCheck
{
    /// <summary>
    /// 180 days of 86400 seconds.
    /// </summary>
    private const long SixMonthsInSeconds = 15_552_000;

    public SecurityFixProposal ProposeFix(string host, string key)
    {
        return new(
            "Replaces Strict-Transport-Security with max-age=31536000 on the responses of " + host + ". " +
            "The browser remembers it for a year, also after the rule is removed.",
            new[] { SecurityFixRules.SetResponseHeader(this, host, "Strict-Transport-Security", "max-age=31536000") });
    }

    public void Inspect(ExchangeView exchange, FindingSink sink)
    {
        if (!exchange.Secure || exchange.IsLocalOrIpHost)
        {
            return;
        }

        if (!exchange.TryGetResponseHeader("strict-transport-security", out var strict))
        {
            return;
        }

        var evidence = FindingEvidence.ResponseHeader("strict-transport-security", strict, EvidenceRedaction.None);
        // Directives are split on ';' and max-age is read as seconds. When
        // HeaderDirectives.TryGetSeconds fails, the header is still reported, with a note added.
        if (!HeaderDirectives.TryGetSeconds(strict.Span, ';', "max-age".AsSpan(), out var maxAge))
        {
            sink.Report(this, evidence.WithNote("no valid max-age, so browsers ignore the header"));
            return;
        }

        // Example: max-age=10886400 (126 days) is reported, 15552000 exactly is not, and max-age=0
        // is always reported.
        if (maxAge < SixMonthsInSeconds)
        {
            sink.Report(this, evidence);
        }
    }

    public SecurityCheckDescriptor Descriptor { get; } =
        new("FXZ-TRANSPORT-003", "Strict-Transport-Security max-age below 6 months", SecurityCheckCategory.Transport,
            SecuritySeverity.Low, SecurityCheckNeeds.ResponseHeaders)
        {
            Description = "The browser forgets the HTTPS-only rule once max-age has elapsed since the last visit. A short " +
                          "value leaves occasional visitors unprotected, and max-age=0 removes the protection altogether.",
            Remediation = "Raise max-age to at least 15552000 (6 months); 31536000 (1 year) is the usual value.",
            Cwe = "CWE-319",
            DocumentationUrl = "https://developer.mozilla.org/docs/Web/HTTP/Reference/Headers/Strict-Transport-Security",
        };
}
