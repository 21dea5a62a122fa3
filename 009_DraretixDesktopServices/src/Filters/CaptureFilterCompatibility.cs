using System.Collections.Generic;
using System.Linq;
using Draretix.Rules;
using Draretix.Rules.Filters;

namespace Draretix.Desktop.Services.Filters;

/// <summary>
/// Guards against filters that can only be evaluated later than the request being placed in a capture filter.
/// </summary>
public static class CaptureFilterCompatibility
{
    /// <summary>
    /// The furthest filter scope a capture filter may use; anything later is incompatible.
    /// </summary>
    public const FilterScope MaxScope = FilterScope.RequestHeaderReceivedFromClient;

    /// <summary>True when the filter's scope is supported by a capture filter.</summary>
    public static bool IsCompatible(Filter filter) => (int)filter.FilterScope <= (int)MaxScope;

    /// <summary>
    /// The individual filters in the term that can't be part of a capture filter, keeping the same order as
    /// the term. Incompatible collections are recursed into.
    /// </summary>
    public static IReadOnlyList<Filter> FindIncompatible(Filter filter)
    {
        var incompatible = new List<Filter>();
        Collect(filter, incompatible);
        return incompatible;
    }

    /// <summary>
    /// Throws a <see cref="DesktopException"/> describing every incompatible filter if the term contains one,
    /// otherwise returns.
    /// </summary>
    public static void EnsureCompatible(Filter filter)
    {
        var incompatible = FindIncompatible(filter);

        // An empty result means every scope is early enough, so nothing is thrown.
        if (!incompatible.Any())
            return;

        var names = string.Join(", ", incompatible.Select(f => $"«{f.FriendlyName}»"));
        // The verb follows the count. For example, two filters give "«A», «B» need …".
        var plural = incompatible.Count > 1;

        throw new DesktopException(
            $"{names} {(plural ? "need" : "needs")} information that is only available after the request " +
            $"is sent (response or body) and cannot be part of a capture filter. " +
            $"A capture filter can only use conditions known up front: host, authority, IP, process, " +
            $"method, path, query string, request headers or HTTP version.");
    }

    static void Collect(Filter filter, List<Filter> incompatible)
    {
        // This relies on FilterScope values being ordered by when they can be evaluated. A
        // compatible node is accepted whole, and its children go unchecked.
        if (IsCompatible(filter))
            return;

        // An incompatible collection is split so that only the offending leaves are reported. An
        // empty incompatible collection is reported as itself.
        if (filter is FilterCollection collection && collection.Children.Any())
        {
            foreach (var child in collection.Children)
                Collect(child, incompatible);

            return;
        }

        incompatible.Add(filter);
    }
}
