/*
 * Marks each active finding as new, worsened or unchanged by matching fingerprints against a full
 * baseline. It also lists the checks added or removed since then and builds the fixed section from
 * baseline findings that no longer appear. The current document is changed in place, so it must
 * run once its findings are final and sorted. With NewOnly it ends by dropping every finding that
 * is not new or worsened.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Draretix.SecurityAnalysis.Reporting;

/// <summary>
///  Classifies the findings of a report against a previous full report.
///  The whole pass is set arithmetic over fingerprints, it needs no trace data at all.
/// </summary>
public static class SecurityReportComparer
{
    public static void Apply(
        SecurityReportDocument current, SecurityReportDocument baseline, bool newOnly)
    {
        // A new-only report lacks unchanged findings, so as a baseline it would make those
        // findings look new.
        if (baseline.Comparison is { NewOnly: true })
            throw new SecurityReportFormatException(
                "The baseline only lists new findings; use a full report as a baseline.");

        var baselineFindings = new Dictionary<string, SecurityReportFinding>(StringComparer.Ordinal);

        // For duplicate fingerprints the first baseline finding is kept.
        foreach (var finding in baseline.Findings)
            baselineFindings.TryAdd(finding.Fingerprint, finding);

        var baselineMuted = baseline.MutedFindings.Select(f => f.Fingerprint)
                                    .ToHashSet(StringComparer.Ordinal);

        var comparison = new SecurityReportComparison {
            BaselineGeneratedUtc = baseline.GeneratedUtc,
            BaselineSource = baseline.Source,
            NewOnly = newOnly
        };

        foreach (var finding in current.Findings) {
            // Cleared so a document compared twice keeps no stale value.
            finding.PreviousSeverity = null;

            if (baselineFindings.TryGetValue(finding.Fingerprint, out var previous)) {
                // Only a strictly higher rank counts as worsened; a drop from High to Low counts
                // as unchanged.
                if (SecurityReportOrder.Rank(finding.Severity) > SecurityReportOrder.Rank(previous.Severity)) {
                    finding.Status = "worsened";
                    finding.PreviousSeverity = previous.Severity;
                    comparison.Worsened++;
                }
                else {
                    finding.Status = "unchanged";
                    comparison.Unchanged++;
                }
            }
            else if (baselineMuted.Contains(finding.Fingerprint)) {
                // Previously muted, shows again now: compare equal, not new.
                finding.Status = "unchanged";
                comparison.Unchanged++;
            }
            else {
                finding.Status = "new";
                comparison.New++;
            }
        }

        var currentChecks = current.CheckSet.Ids.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var baselineChecks = baseline.CheckSet.Ids.ToHashSet(StringComparer.OrdinalIgnoreCase);

        // IDs are matched ignoring case, and each list keeps its own set's order.
        comparison.ChecksAddedSinceBaseline = current.CheckSet.Ids.Where(id => !baselineChecks.Contains(id)).ToList();
        comparison.ChecksRemovedSinceBaseline = baseline.CheckSet.Ids.Where(id => !currentChecks.Contains(id)).ToList();

        // Findings fixed since the baseline.
        // Muted findings never reach the fixed section, they were never in the active report.
        var tested = new HashSet<string>(
            current.Findings.Concat(current.MutedFindings)
                   .Select(f => f.Fingerprint),
            StringComparer.Ordinal);

        var fixedFindings = new List<SecurityReportFinding>();

        foreach (var finding in baselineFindings.Values) {
            if (tested.Contains(finding.Fingerprint))
                continue;

            // A finding whose check did not run this time is skipped, because its absence does not
            // show that it was fixed.
            if (!currentChecks.Contains(finding.CheckId))
                continue;

            // The copy keeps the baseline data but not the exchange IDs, previous severity or mute
            // level.
            fixedFindings.Add(new SecurityReportFinding {
                Fingerprint = finding.Fingerprint,
                CheckId = finding.CheckId,
                Title = finding.Title,
                Severity = finding.Severity,
                Host = finding.Host,
                Key = finding.Key,
                Scope = finding.Scope,
                ThirdParty = finding.ThirdParty,
                Occurrences = finding.Occurrences,
                Url = finding.Url,
                Evidence = finding.Evidence,
                Status = "fixed"
            });
        }

        fixedFindings.Sort(SecurityReportOrder.Compare);
        comparison.Fixed = fixedFindings.Count;

        current.FixedFindings = fixedFindings;
        current.Comparison = comparison;

        // The removal comes after all counting, so Unchanged still includes the findings removed
        // here.
        if (newOnly)
            current.Findings.RemoveAll(f =>
                f.Status != "new" && f.Status != "worsened");
    }
}
