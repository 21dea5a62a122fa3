/*
 * Gives severities a numeric rank and findings a total order, with severity first.
 */
using System;

namespace Draretix.SecurityAnalysis.Reporting;

/// <summary>
///  Ordering is everything in a report that is diffed between two runs.
///  It must never depend on scheduling: checks run in parallel,
///  and ties are broken on every component down to the host.
/// </summary>
internal static class SecurityReportOrder
{
    public static int Rank(string? severity)
    {
        // Null, unknown names and numeric strings that parse but are not defined all rank 0.
        return Enum.TryParse<SecuritySeverity>(severity, ignoreCase: true, out var value)
               && Enum.IsDefined(value)
            ? (int) value
            : 0;
    }

    public static int Compare(SecurityReportFinding a, SecurityReportFinding b)
    {
        // The arguments are swapped so higher severity sorts first; ties fall to check ID, then
        // host ignoring case, then key, where a null key sorts first.
        var comparison = Rank(b.Severity).CompareTo(Rank(a.Severity));

        if (comparison == 0)
            comparison = string.CompareOrdinal(a.CheckId, b.CheckId);

        if (comparison == 0)
            comparison = string.Compare(a.Host, b.Host, StringComparison.OrdinalIgnoreCase);

        if (comparison == 0)
            comparison = string.CompareOrdinal(a.Key, b.Key);

        return comparison;
    }
}
