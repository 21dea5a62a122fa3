/*
 * Reports HTML document responses with Secure true that lack a Strict-Transport-Security header.
 * It also proposes a rule that adds the header with a one-year max-age. Hosts for which
 * IsLocalOrIpHost holds are skipped. The proposed rule passes overwrite false, so a header the
 * server already sends is left as it is; ShortHstsMaxAgeCheck looks at responses that do carry the
 * header.
 */
using Draretix.Rules;

namespace Draretix.SecurityAnalysis.Checks.Transport;

/// <summary>
/// An HTTPS response without Strict-Transport-Security.
/// </summary>
public sealed class MissingHstsCheck : IFixProposer, ISecurityCheck
{
    private const string HeaderName = "strict-transport-security";

    public SecurityFixProposal ProposeFix(string host, string key)
    {
        // 31536000 seconds is 365 days of 86400 seconds.
        return new(
            "Adds Strict-Transport-Security: max-age=31536000 to the responses of " + host + ". " +
            "The browser remembers it for a year, also after the rule is removed.",
            new[] { SecurityFixRules.AddResponseHeader(this, host, "Strict-Transport-Security", "max-age=31536000") });
    }

    public void Inspect(ExchangeView exchange, FindingSink sink)
    {
        // Responses for which IsHtmlDocument is false are never checked, so this check looks at
        // fewer responses than ShortHstsMaxAgeCheck.
        if (!exchange.Secure || !exchange.IsHtmlDocument || exchange.IsLocalOrIpHost)
        {
            return;
        }

        // Only presence is tested here. Any value, even one without a valid max-age, is enough to
        // stop this report.
        if (exchange.HasResponseHeader(HeaderName))
        {
            return;
        }

        sink.Report(this, FindingEvidence.MissingResponseHeader(HeaderName));
    }

    public SecurityCheckDescriptor Descriptor { get; } =
        new("FXZ-TRANSPORT-002", "Page served over HTTPS without Strict-Transport-Security", SecurityCheckCategory.Transport,
            SecuritySeverity.Medium, SecurityCheckNeeds.RequestHeaders | SecurityCheckNeeds.ResponseHeaders)
        {
            Description = "Without HSTS, a browser may still reach this site over plain HTTP on a later visit, " +
                          "which lets an attacker on the network downgrade or intercept the connection.",
            Remediation = "Send Strict-Transport-Security: max-age=31536000; includeSubDomains on HTTPS responses.",
            Cwe = "CWE-319",
            DocumentationUrl = "https://developer.mozilla.org/docs/Web/HTTP/Reference/Headers/Strict-Transport-Security",
        };
}
