/*
 * Reports each JWT in the exchange that has no exp claim, or whose exp lies more than 24 hours
 * after its start. The start is iat, then nbf, then the capture time, all taken as Unix seconds.
 * The finding's note gives the lifetime in hours or days, and each report is keyed by the token's
 * SourceKey.
 */
using System.Globalization;
using Draretix.Rules.Actions;
using Draretix.SecurityAnalysis.Parsing;

namespace Draretix.SecurityAnalysis.Checks.Jwt;

/// <summary>
/// Reports a JWT that never expires or that is valid for more than a day. A signed token is handed out with no way
/// to withdraw it: it stays valid on a stolen computer, in a log and after the user has signed out, until the clock
/// reaches its expiry.
/// </summary>
public sealed class JwtLifetimeCheck : ISecurityCheck
{
    /// <summary>Longest lifetime accepted: 24 hours.</summary>
    private const long MaxLifetimeSeconds = 24 * 60 * 60;

    public SecurityCheckDescriptor Descriptor { get; } = new(
        "FXZ-JWT-002",
        "JWT that never expires or lives longer than 24 hours",
        SecurityCheckCategory.Jwt,
        SecuritySeverity.Low,
        SecurityCheckNeeds.RequestHeaders | SecurityCheckNeeds.ResponseHeaders)
    {
        Description = "A signed token stays valid until it expires, even after the user signs out, and it cannot be "
                      + "withdrawn without extra infrastructure. The longer it lives, the longer a stolen copy works. The "
                      + "lifetime is measured from the iat claim, or from the capture time when the token has none.",
        Remediation = "Issue short-lived access tokens (minutes to an hour) with an exp claim, and renew them with a refresh token that can be revoked.",
        Cwe = "CWE-613",
        DocumentationUrl = "https://datatracker.ietf.org/doc/html/rfc7519#section-4.1.4"
    };

    public void Inspect(ExchangeView exchange, FindingSink sink)
    {
        foreach (var jwt in exchange.Jwts)
        {
            if (jwt.ExpiresAt is null)
            {
                // A token without exp is reported here and skipped, because the lifetime
                // arithmetic below needs a value.
                sink.Report(this, jwt.Source.WithNote("no exp claim"), key: jwt.SourceKey);
                continue;
            }

            // The clock starts at the issue date (or the not-before date) when there is one. The capture time is the
            // fallback: a request carries no trustworthy date of its own.
            var lifetimeStart = jwt.IssuedAt ?? jwt.NotBefore ?? new DateTimeOffset(exchange.ReferenceTimeUtc).ToUnixTimeSeconds();
            // Example: iat 1000 and exp 91000 give 90000 seconds, which is above 86400, so the
            // token is reported as valid for 25 hours. Exactly 86400 is accepted, and an exp
            // earlier than the start gives a negative lifetime that is never reported.
            var lifetime = jwt.ExpiresAt.Value - lifetimeStart;

            if (lifetime <= MaxLifetimeSeconds)
                continue;

            sink.Report(this, jwt.Source.WithNote(DescribeLifetime(lifetime)), key: jwt.SourceKey);
        }
    }

    /// <summary>Renders the lifetime, in the largest whole unit that makes sense.</summary>
    private static string DescribeLifetime(long seconds)
    {
        // Integer division truncates: 90000 seconds give 25 hours, and 300000 seconds give 83
        // hours, which reaches 72 and is shown as 3 days. Only lifetimes above 24 hours get here,
        // so the text never shows fewer than 24 hours or fewer than 3 days.
        var hours = seconds / 3600;
        return hours >= 72
            ? string.Create(CultureInfo.InvariantCulture, $"valid for {hours / 24} days")
            : string.Create(CultureInfo.InvariantCulture, $"valid for {hours} hours");
    }
}
