/*
 * Reports a query parameter whose value is at least eight characters long and that either has a
 * name SecretNames treats as a token parameter or has a value JwtInfo takes for a JWT. Either test
 * alone is enough, so a JWT sent under an innocent name is still caught. Reports are keyed by the
 * parameter name.
 */
using Draretix.Rules.Actions;
using Draretix.SecurityAnalysis.Parsing;

namespace Draretix.SecurityAnalysis.Checks.Secrets;

/// <summary>
/// Reports credentials carried in a query parameter. A token in the URL is recorded by every server in the chain,
/// ends up in browser history and leaks through the Referer header.
/// </summary>
public sealed class TokenInUrlCheck : ISecurityCheck
{
    /// <summary>Shortest value worth reporting. Shorter ones are ids and page numbers, not secrets.</summary>
    private const int MinimumValueLength = 8;

    public SecurityCheckDescriptor Descriptor { get; } = new(
        "FXZ-SECRET-001",
        "Token or API key in the URL",
        SecurityCheckCategory.Secret,
        SecuritySeverity.High,
        SecurityCheckNeeds.RequestHeaders)
    {
        Description = "URLs are written to server and proxy logs, kept in browser history and passed to other sites in the "
                      + "Referer header, so a credential placed there leaks far beyond the request.",
        Remediation = "Send the token in the Authorization header (or in the request body) instead of the query string.",
        Cwe = "CWE-598",
        DocumentationUrl = "https://owasp.org/www-community/vulnerabilities/Information_exposure_through_query_strings_in_url"
    };

    public void Inspect(ExchangeView exchange, FindingSink sink)
    {
        foreach (var parameter in exchange.QueryParameters)
        {
            var value = parameter.Value.Span;
            // The length test runs first, so "?token=abc123" (6 characters) is skipped before its
            // name is looked at.
            if (value.Length < MinimumValueLength)
                continue;

            if (!SecretNames.IsTokenParameter(parameter.Name.Span) && !JwtInfo.LooksLikeJwt(value))
                continue;

            sink.Report(this, FindingEvidence.QueryParameter(parameter.Name, parameter.Value), key: parameter.Name);
        }
    }
}
