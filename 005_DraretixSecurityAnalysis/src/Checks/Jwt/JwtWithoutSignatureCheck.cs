/*
 * Reports every JWT in the exchange whose header algorithm is "none", compared ignoring case so
 * "None" and "NONE" count too. Each report is keyed by the token's SourceKey.
 */
using Draretix.Rules.Actions;
using Draretix.SecurityAnalysis.Parsing;

namespace Draretix.SecurityAnalysis.Checks.Jwt;

/// <summary>
/// Reports a JWT signed with "alg": "none". The token declares that it has no signature at all: anyone can rewrite
/// its claims, and a server that accepts the token trusts all of them.
/// </summary>
public sealed class JwtWithoutSignatureCheck : ISecurityCheck
{
    public SecurityCheckDescriptor Descriptor { get; } = new(
        "FXZ-JWT-001",
        "JWT with alg: none",
        SecurityCheckCategory.Jwt,
        SecuritySeverity.High,
        SecurityCheckNeeds.RequestHeaders | SecurityCheckNeeds.ResponseHeaders)
    {
        Description = "The token declares no signature algorithm, so nothing proves who issued it: anyone can write their "
                      + "own claims. If the server accepts it, any user can become any other user.",
        Remediation = "Sign tokens (RS256, ES256 or HS256 with a strong key) and make the verifier accept an explicit list "
                      + "of algorithms that does not include none.",
        Cwe = "CWE-347",
        DocumentationUrl = "https://datatracker.ietf.org/doc/html/rfc8725#section-3.1"
    };

    public void Inspect(ExchangeView exchange, FindingSink sink)
    {
        foreach (var jwt in exchange.Jwts)
        {
            // If Algorithm is null, string.Equals returns false and the token is skipped.
            if (!string.Equals(jwt.Algorithm, "none", StringComparison.OrdinalIgnoreCase))
                continue;

            // The evidence is the token's source, unchanged and without a note, because the
            // algorithm alone explains the finding.
            sink.Report(this, jwt.Source, key: jwt.SourceKey);
        }
    }
}
