/*
 * Extracts the host of a URL and reduces hosts to an approximate site, which SameSite compares to
 * tell hosts of one site from others. SiteOf does not use a public suffix list. It knows only a
 * few second-level registry labels under two-letter top-level domains.
 */
namespace Draretix.SecurityAnalysis.Parsing;

public static class HostNames
{
    // Second level labels that are registries under a country code: "example.co.uk".
    private static readonly string[] RegistryLabels = {
        "co", "com", "org", "net", "gov", "edu", "ac", "or", "ne", "go", "gob", "nom", "mil"
    };

    /// <summary>
    /// The host part of an URL, without the port nor any user info.
    /// </summary>
    public static ReadOnlySpan<char> OfUrl(ReadOnlySpan<char> url)
    {
        int scheme = url.IndexOf("://", StringComparison.Ordinal);
        var authority = url.StartsWith("//", StringComparison.Ordinal) ? url[2..]
            : scheme < 0 ? url : url[(scheme + 3)..];

        int pathStart = authority.IndexOfAny('/', '?', '#');
        if (pathStart >= 0) {
            authority = authority[..pathStart];
        }

        int userInfoEnd = authority.LastIndexOf('@');
        if (userInfoEnd >= 0) {
            authority = authority[(userInfoEnd + 1)..];
        }

        if (authority.StartsWith("[", StringComparison.Ordinal)) {
            int close = authority.IndexOf(']');
            return close < 0 ? authority : authority.Slice(1, close - 1);
        }

        int portStart = authority.LastIndexOf(':');
        return portStart < 0 ? authority : authority[..portStart];
    }

    /// <summary>
    /// Approximation of the registrable domain (site): "api.example.com" gives "example.com",
    /// "shop.example.co.uk" gives "example.co.uk".
    /// </summary>
    public static ReadOnlySpan<char> SiteOf(ReadOnlySpan<char> host)
    {
        // A trailing dot is dropped so that "example.com." matches "example.com". Single labels,
        // IPv6 literals (they contain ':') and hosts ending in a digit, such as IPv4 addresses,
        // are returned whole.
        host = host.TrimEnd('.');
        int lastDot = host.LastIndexOf('.');
        if (lastDot <= 0 || host.Contains(':') || char.IsAsciiDigit(host[^1])) {
            return host;
        }

        int secondDot = host[..lastDot].LastIndexOf('.');
        if (secondDot < 0) {
            return host;
        }

        var topLevel = host[(lastDot + 1)..];
        var secondLevel = host.Slice(secondDot + 1, lastDot - secondDot - 1);
        // An ordinary top level keeps two labels: in "api.example.com" the top level "com" has
        // three letters, so the result is "example.com".
        if (topLevel.Length != 2 || !IsRegistryLabel(secondLevel)) {
            return host[(secondDot + 1)..];
        }

        // Keep the label before the registry: "example.co.uk" is its own site.
        int thirdDot = host[..secondDot].LastIndexOf('.');
        // With "shop.example.co.uk", "uk" has two letters and "co" is listed, so three labels are
        // kept; "example.co.uk" has no third dot and is returned whole.
        return thirdDot < 0 ? host : host[(thirdDot + 1)..];
    }

    public static bool SameSite(ReadOnlySpan<char> hostA, ReadOnlySpan<char> hostB)
    {
        // Comparing without regard to case puts "API.Example.com" and "shop.example.com" on the
        // same site.
        return SiteOf(hostA).Equals(SiteOf(hostB), StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsRegistryLabel(ReadOnlySpan<char> label)
    {
        foreach (string registry in RegistryLabels) {
            if (label.Equals(registry, StringComparison.OrdinalIgnoreCase)) {
                return true;
            }
        }

        return false;
    }
}
