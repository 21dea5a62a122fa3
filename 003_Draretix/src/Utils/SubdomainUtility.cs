using System.Diagnostics.CodeAnalysis;
using System.Net;

namespace Draretix.Utils;

public static class SubdomainUtility
{
    /// <summary>
    /// Gives the parent domain of a host name with at least three labels ("api.example.com" gives
    /// "example.com"). IP addresses and shorter names have none.
    /// </summary>
    public static bool TryGetSubDomain(string host, [NotNullWhen(true)] out string? subDomain)
    {
        subDomain = null;

        var trimmed = host.Trim().TrimEnd('.');

        if (trimmed.Length == 0 || IPAddress.TryParse(trimmed.Trim('[', ']'), out _))
            return false;

        var labels = trimmed.Split('.');

        if (labels.Length < 3 || labels.Any(l => l.Length == 0))
            return false;

        subDomain = string.Join('.', labels.Skip(1));

        return true;
    }
}
