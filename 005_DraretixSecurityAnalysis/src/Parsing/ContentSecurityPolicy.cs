/*
 * Splits Content-Security-Policy header values into policies, directives and source tokens, all as
 * spans over the original text, without allocating. A caller walks the policies with TryNextPolicy
 * and takes the script directive of each with TryGetScriptSources. It then tests that source list
 * with HasSource or AllowsInlineScript. Directive names and source keywords match without regard
 * to case.
 */
namespace Draretix.SecurityAnalysis.Parsing;

public static class ContentSecurityPolicy
{
    public const string HeaderName = "content-security-policy";

    /// <summary>
    /// Each call consumes the text up to and including the next comma through the ref span, so
    /// repeated calls yield the non-empty policies in order: "a, ,b" gives "a", then "b", then
    /// false.
    /// </summary>
    public static bool TryNextPolicy(ref ReadOnlySpan<char> headerValue, out ReadOnlySpan<char> policy)
    {
        while (!headerValue.IsEmpty) {
            int separator = headerValue.IndexOf(',');
            // The header can be a comma separated list of policies, each of them is enforced.
            policy = (separator < 0 ? headerValue : headerValue[..separator]).Trim();
            headerValue = separator < 0 ? ReadOnlySpan<char>.Empty : headerValue[(separator + 1)..];
            if (!policy.IsEmpty) {
                return true;
            }
        }

        policy = default;
        return false;
    }

    /// <summary>
    /// The first directive with the name wins and later duplicates are ignored. The name ends at
    /// the first space or tab, and a bare directive such as "upgrade-insecure-requests" gives true
    /// with empty sources.
    /// </summary>
    public static bool TryGetDirective(ReadOnlySpan<char> policy, ReadOnlySpan<char> name, out ReadOnlySpan<char> sources)
    {
        var rest = policy;
        while (!rest.IsEmpty) {
            int separator = rest.IndexOf(';');
            var directive = (separator < 0 ? rest : rest[..separator]).Trim();
            rest = separator < 0 ? ReadOnlySpan<char>.Empty : rest[(separator + 1)..];
            int boundary = directive.IndexOfAny(' ', '\t');
            var current = boundary < 0 ? directive : directive[..boundary];
            if (current.Equals(name, StringComparison.OrdinalIgnoreCase)) {
                sources = boundary < 0 ? ReadOnlySpan<char>.Empty : directive[(boundary + 1)..].Trim();
                return true;
            }
        }

        sources = default;
        return false;
    }

    /// <summary>
    /// The directive restricting script execution. `script-src` falls back to `default-src`.
    /// </summary>
    public static bool TryGetScriptSources(ReadOnlySpan<char> policy, out ReadOnlySpan<char> sources)
    {
        // default-src is read only when script-src is absent: with "default-src *; script-src
        // 'self'" the sources are "'self'".
        return TryGetDirective(policy, "script-src", out sources)
               || TryGetDirective(policy, "default-src", out sources);
    }

    public static bool HasSource(ReadOnlySpan<char> sources, ReadOnlySpan<char> source)
    {
        return FindSource(sources, source, false);
    }

    /// <summary>
    /// 'unsafe-inline' counts only when nothing present makes browsers ignore it, that is
    /// 'strict-dynamic', a nonce or a hash; "'unsafe-inline' 'nonce-abc'" gives false.
    /// </summary>
    public static bool AllowsInlineScript(ReadOnlySpan<char> sources)
    {
        return HasSource(sources, "'unsafe-inline'")
               && !HasSource(sources, "'strict-dynamic'")
               && !FindSource(sources, "'nonce-", true)
               && !FindSource(sources, "'sha256-", true)
               && !FindSource(sources, "'sha384-", true)
               && !FindSource(sources, "'sha512-", true);
    }

    /// <summary>
    /// Tokens are split on each single space or tab, so doubled whitespace gives empty tokens that
    /// match nothing; with prefix set, "'nonce-" matches any nonce value.
    /// </summary>
    private static bool FindSource(ReadOnlySpan<char> sources, ReadOnlySpan<char> expected, bool prefix)
    {
        var rest = sources;
        while (!rest.IsEmpty) {
            int boundary = rest.IndexOfAny(' ', '\t');
            var source = boundary < 0 ? rest : rest[..boundary];
            rest = boundary < 0 ? ReadOnlySpan<char>.Empty : rest[(boundary + 1)..];
            if (prefix
                    ? source.StartsWith(expected, StringComparison.OrdinalIgnoreCase)
                    : source.Equals(expected, StringComparison.OrdinalIgnoreCase)) {
                return true;
            }
        }

        return false;
    }
}
