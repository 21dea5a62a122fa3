/*
 * Walks the response headers and reports those that reveal a software version, keyed by the
 * matched lowercase header name; ProposeFix turns such a key into rules that remove that header
 * from the host's responses. A version header is reported whenever its value is not blank, while a
 * product header is reported only when its value holds a digit, a dot and a digit in a row. With
 * no key, the proposal removes all four known headers.
 */
using Draretix.Rules.Actions;

namespace Draretix.SecurityAnalysis.Checks.Leak;

/// <summary>
/// Reports a response header that names the software version. The header alone is not a vulnerability; it is the
/// shortlist an attacker reads before anything else.
/// </summary>
public sealed class VersionBannerCheck : IFixProposer, ISecurityCheck
{
    private static readonly string[] VersionHeaders = ["x-aspnet-version", "x-aspnetmvc-version"];
    private static readonly string[] ProductHeaders = ["server", "x-powered-by"];

    public SecurityFixProposal? ProposeFix(string host, string? key)
    {
        // The key is compared ignoring case, and a key that matches none of the four names leaves
        // the list empty, so the method returns null instead of an empty proposal.
        var names = string.IsNullOrEmpty(key)
            ? ProductHeaders.Concat(VersionHeaders).ToArray()
            : ProductHeaders.Concat(VersionHeaders).Where(n => n.Equals(key, StringComparison.OrdinalIgnoreCase))
                .ToArray();
        if (names.Length == 0)
            return null;

        return new SecurityFixProposal(
            $"Removes {string.Join(", ", names)} from the responses of {host}.",
            names.Select(n => SecurityFixRules.RemoveResponseHeader(this, host, n)).ToArray());
    }

    public SecurityCheckDescriptor Descriptor { get; } = new(
        "FXZ-LEAK-001",
        "Response discloses a software version",
        SecurityCheckCategory.Leak,
        SecuritySeverity.Info,
        SecurityCheckNeeds.ResponseHeaders)
    {
        Description = "A header names the exact version of the server or framework. It does not make the server vulnerable, "
                      + "but it tells an attacker which known flaws to try first.",
        Remediation = "Remove the header or strip the version from it (server tokens off, no X-Powered-By, enableVersionHeader=false).",
        Cwe = "CWE-200"
    };

    public void Inspect(ExchangeView exchange, FindingSink sink)
    {
        foreach (var header in exchange.ResponseHeaders)
        {
            // Version headers are tried first, and the product list is consulted only when none of
            // them matched, so only product headers must pass the version test.
            var name = Match(header, VersionHeaders);

            if (name is null)
            {
                name = Match(header, ProductHeaders);
                if (name is null)
                    continue;

                // "nginx" and "gws" name a product, not a version: a plain product name is noise.
                if (!ContainsVersion(header.Value.Span))
                    continue;
            }

            // Applies to both kinds: a version header that holds only whitespace has nothing to
            // report.
            if (header.Value.Trim().IsEmpty)
                continue;

            sink.Report(this, FindingEvidence.ResponseHeader(name, header.Value), key: name.AsMemory());
        }
    }

    private static string? Match(HeaderFieldInfo header, string[] names)
    {
        foreach (var name in names)
        {
            if (ExchangeView.IsNamed(header, name))
                return name;
        }

        return null;
    }

    /// <summary>
    /// True for a digit, dot, digit run: "IIS 10.0", "7.81.0", "1.24.0". A server name on its own is not a version.
    /// </summary>
    private static bool ContainsVersion(ReadOnlySpan<char> value)
    {
        // Starting at 1 and stopping one short of the end guarantees that both neighbors of a dot
        // exist, so a value under three characters never counts. In "7.81.0" the dot at index 1
        // sits between '7' and '8' and the method returns true; in "a.5" the left neighbor is not
        // a digit.
        for (var i = 1; i < value.Length - 1; i++)
        {
            if (value[i] != '.')
                continue;

            if (char.IsAsciiDigit(value[i - 1]) && char.IsAsciiDigit(value[i + 1]))
                return true;
        }

        return false;
    }
}
