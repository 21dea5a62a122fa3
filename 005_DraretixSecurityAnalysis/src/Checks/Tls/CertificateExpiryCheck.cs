/*
 * Measures the days between the server certificate's notAfter and the exchange's ReferenceTimeUtc.
 * It reports when fewer days remain than Options.CertificateExpiryDays, and the evidence shows the
 * expiry in UTC. Exchanges without connection or TLS details are skipped.
 */
using System.Globalization;

namespace Draretix.SecurityAnalysis.Checks.Tls;

/// <summary>
/// Server certificate close to expiry.
/// </summary>
public sealed class CertificateExpiryCheck : ISecurityCheck
{
    /// <summary>Below this many days left, the finding is raised to high severity.</summary>
    private const int HighSeverityDays = 7;

    public void Inspect(ExchangeView exchange, FindingSink sink)
    {
        var notAfter = exchange.Connection?.SslInfo?.RemoteCertificateNotAfter;
        if (notAfter is null)
        {
            return;
        }

        var expiryUtc = ExchangeView.ToUtc(notAfter.Value);
        // TotalDays keeps fractions, and it goes negative once the certificate has expired.
        var daysLeft = (expiryUtc - exchange.ReferenceTimeUtc).TotalDays;

        // An expired certificate always falls below the threshold and is reported.
        if (daysLeft >= exchange.Options.CertificateExpiryDays)
        {
            return;
        }

        // Example: 6.5 days left gives High, exactly 7 gives Medium, and an already expired
        // certificate has a negative count and gives High.
        var severity = daysLeft < HighSeverityDays ? SecuritySeverity.High : SecuritySeverity.Medium;

        sink.Report(
            this,
            FindingEvidence.Connection(
                "certificate notAfter",
                expiryUtc.ToString("yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture)),
            severity: severity);
    }

    public SecurityCheckDescriptor Descriptor { get; } =
        new("FXZ-TLS-003", "Server certificate expires soon", SecurityCheckCategory.Tls,
            SecuritySeverity.Medium, SecurityCheckNeeds.Connection)
        {
            Scope = SecurityFindingScope.Connection,
            Description = "Once the certificate expires, browsers and API clients refuse the connection. The remaining " +
                          "time is measured from when the exchange was captured.",
            Remediation = "Renew the certificate, and check that automatic renewal is working.",
        };
}
