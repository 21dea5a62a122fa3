/*
 * Renders a SecurityReportDocument as Markdown. The report opens with a list of run facts and a
 * table of severity counts, followed by an optional baseline comparison. The findings come next,
 * grouped per host, then the fixed and muted findings and a section per check. Text from the
 * document goes through Text, which escapes Markdown characters, or through Code, which wraps it
 * in a code span. Both turn line breaks into spaces and keep a '|' from splitting a table row.
 */
using System.Globalization;
using System.Text;

namespace Draretix.SecurityAnalysis.Reporting;

public static class SecurityReportMarkdown
{
    public static string Serialize(SecurityReportDocument document)
    {
        var builder = new StringBuilder();
        // Finding tables get a Status column only when a comparison is present, because the
        // per-finding status and previous severity describe a change against the baseline.
        bool compared = document.Comparison is not null;

        builder.Append("# Security report\n\n");
        builder.Append("- Generated: ").Append(Date(document.GeneratedUtc)).Append('\n');
        if (!string.IsNullOrEmpty(document.Source)) {
            builder.Append("- Capture: ").Append(Code(document.Source)).Append('\n');
        }

        builder.Append("- Exchanges checked: ").Append(document.ExchangeCount).Append('\n');
        // The count is the number of check ids in the check set, not the number of checks
        // described further down; the tool name is printed only when a version is known.
        builder.Append("- Checks: ").Append(document.CheckSet.Ids.Count)
               .Append(" (set ").Append(document.CheckSet.Version).Append(')');
        if (!string.IsNullOrEmpty(document.ToolVersion)) {
            builder.Append(", ").Append(document.Tool).Append(' ').Append(document.ToolVersion);
        }

        builder.Append('\n');
        // The gate line is written only when a gate result exists and names the threshold it
        // failed on; under NewOnly it also says that only new and worsened findings were
        // considered.
        if (document.Summary.Gate is not null) {
            builder.Append("- Gate: **").Append(document.Summary.Gate).Append("** (fails on ")
                   .Append(document.Summary.FailOn).Append(" and above");
            if (document.Comparison is { NewOnly: true }) {
                builder.Append(", new and worsened findings only");
            }

            builder.Append(")\n");
        }

        builder.Append("\n## Summary\n\n");
        builder.Append("| High | Medium | Low | Info | Muted |\n");
        builder.Append("| ---: | ---: | ---: | ---: | ---: |\n");
        builder.Append("| ").Append(document.Summary.High).Append(" | ")
               .Append(document.Summary.Medium).Append(" | ")
               .Append(document.Summary.Low).Append(" | ")
               .Append(document.Summary.Info).Append(" | ")
               .Append(document.Summary.Muted).Append(" |\n\n");
        builder.Append("A finding is one check on one host for one cookie, header or parameter, ")
               .Append("however many exchanges show it.\n\n");
        builder.Append("This report lists the bad practices visible in the captured traffic. ")
               .Append("It complements a security audit or a penetration test and does not replace one.\n");

        if (document.Comparison is { } comparison) {
            builder.Append("\n## Compared with the baseline\n\n");
            builder.Append("Baseline of ").Append(Date(comparison.BaselineGeneratedUtc));
            if (!string.IsNullOrEmpty(comparison.BaselineSource)) {
                builder.Append(" (").Append(Code(comparison.BaselineSource)).Append(')');
            }

            builder.Append(".\n\n");
            builder.Append("| New | Worsened | Unchanged | Fixed |\n");
            builder.Append("| ---: | ---: | ---: | ---: |\n");
            builder.Append("| ").Append(comparison.New).Append(" | ")
                   .Append(comparison.Worsened).Append(" | ")
                   .Append(comparison.Unchanged).Append(" | ")
                   .Append(comparison.Fixed).Append(" |\n");
            if (comparison.NewOnly) {
                builder.Append("\nThe findings below are the new and worsened ones only.\n");
            }

            // Checks added or removed since the baseline are named so that a reader does not take
            // a newly run check's findings for regressions, or a dropped check's silence for
            // fixes.
            if (comparison.ChecksAddedSinceBaseline.Count > 0) {
                builder.Append("\nChecks that did not run for the baseline, so their findings show as new: ")
                       .Append(string.Join(", ", comparison.ChecksAddedSinceBaseline)).Append(".\n");
            }

            if (comparison.ChecksRemovedSinceBaseline.Count > 0) {
                builder.Append("\nChecks that ran for the baseline and not now, so nothing is said about their findings: ")
                       .Append(string.Join(", ", comparison.ChecksRemovedSinceBaseline)).Append(".\n");
            }
        }

        builder.Append("\n## Findings\n");
        // Under NewOnly an empty list means no regressions rather than no findings at all, so the
        // wording differs; the null-forgiving access is guarded by compared.
        if (document.Findings.Count == 0) {
            builder.Append(compared && document.Comparison!.NewOnly
                ? "\nNothing new since the baseline.\n"
                : "\nNothing to report.\n");
        }

        // GroupBy keeps groups in the order their host first appears and ignores case. The heading
        // is marked third party if any finding of the host is, and the table leaves out the Host
        // column because the heading already carries it.
        foreach (var host in document.Findings.GroupBy(f => f.Host, StringComparer.OrdinalIgnoreCase)) {
            builder.Append("\n### ").Append(Text(host.Key));
            if (host.Any(f => f.ThirdParty)) {
                builder.Append(" (third party)");
            }

            builder.Append("\n\n");
            AppendTable(builder, host, compared, withHost: false);
        }

        // Fixed and muted findings span hosts, so their tables add a Host column and never show a
        // Status column.
        if (document.FixedFindings is { Count: > 0 } fixedFindings) {
            builder.Append("\n## Fixed since the baseline\n\n");
            AppendTable(builder, fixedFindings, withStatus: false, withHost: true);
        }

        if (document.MutedFindings.Count > 0) {
            builder.Append("\n## Muted\n\n");
            builder.Append("Muted in Draretix; not counted above.\n\n");
            AppendTable(builder, document.MutedFindings, withStatus: false, withHost: true);
        }

        // Each check gets a section with its description, its fix and a reference line. When both
        // the CWE id and the link exist, they are joined by ", ". The link is wrapped in angle
        // brackets so Markdown shows it as an autolink.
        if (document.Checks.Count > 0) {
            builder.Append("\n## Checks\n");
            foreach (var check in document.Checks) {
                builder.Append("\n### ").Append(check.Id).Append(": ").Append(Text(check.Title)).Append("\n\n");
                if (!string.IsNullOrEmpty(check.Description)) {
                    builder.Append(Text(check.Description)).Append("\n\n");
                }

                if (!string.IsNullOrEmpty(check.Remediation)) {
                    builder.Append("**Fix:** ").Append(Text(check.Remediation)).Append('\n');
                }

                if (!string.IsNullOrEmpty(check.Cwe) || !string.IsNullOrEmpty(check.DocumentationUrl)) {
                    builder.Append('\n');
                    if (!string.IsNullOrEmpty(check.Cwe)) {
                        builder.Append(check.Cwe);
                    }

                    if (!string.IsNullOrEmpty(check.DocumentationUrl)) {
                        if (!string.IsNullOrEmpty(check.Cwe)) {
                            builder.Append(", ");
                        }

                        builder.Append('<').Append(check.DocumentationUrl).Append('>');
                    }

                    builder.Append('\n');
                }
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// The header and alignment rows are built from the same two flags as each data row, so the
    /// column counts always agree. Seen is right-aligned because it is a count. A finding with
    /// status worsened and previous severity Medium gets the Status cell "worsened (was Medium)".
    /// </summary>
    private static void AppendTable(StringBuilder builder, IEnumerable<SecurityReportFinding> findings,
                                    bool withStatus, bool withHost)
    {
        builder.Append("| Severity | ");
        if (withHost) {
            builder.Append("Host | ");
        }

        builder.Append("Check | On | Observed | Seen |");
        if (withStatus) {
            builder.Append(" Status |");
        }

        builder.Append("\n| --- | ");
        if (withHost) {
            builder.Append("--- | ");
        }

        builder.Append("--- | --- | --- | ---: |");
        if (withStatus) {
            builder.Append(" --- |");
        }

        builder.Append('\n');

        foreach (var finding in findings) {
            builder.Append("| ").Append(finding.Severity).Append(" | ");
            if (withHost) {
                builder.Append(Text(finding.Host)).Append(" | ");
            }

            builder.Append(finding.CheckId).Append(' ').Append(Text(finding.Title)).Append(" | ");
            // The On column names the cookie, header or parameter the finding is about and stays
            // empty when Key is null.
            builder.Append(finding.Key is null ? string.Empty : Code(finding.Key)).Append(" | ");
            builder.Append(Observed(finding)).Append(" | ");
            builder.Append(finding.Occurrences).Append(" |");
            if (withStatus) {
                builder.Append(' ').Append(finding.Status);
                if (finding.PreviousSeverity is not null) {
                    builder.Append(" (was ").Append(finding.PreviousSeverity).Append(')');
                }

                builder.Append(" |");
            }

            builder.Append('\n');
        }
    }

    /// <summary>
    /// An excerpt is shown as code. Without one, a ResponseHeader finding is read as a missing
    /// header, e.g. "no `x-frame-options` header". A note follows after ": ", or stands alone when
    /// nothing came before it.
    /// </summary>
    private static string Observed(SecurityReportFinding finding)
    {
        var evidence = finding.Evidence;
        if (evidence is null) {
            return string.Empty;
        }

        var observed = new StringBuilder();
        if (evidence.Excerpt is not null) {
            observed.Append(Code(evidence.Excerpt));
        } else if (evidence.Location == "ResponseHeader") {
            observed.Append("no ").Append(Code(evidence.Name!)).Append(" header");
        }

        if (!string.IsNullOrEmpty(evidence.Note)) {
            if (observed.Length > 0) {
                observed.Append(": ");
            }

            observed.Append(Text(evidence.Note));
        }

        return observed.ToString();
    }

    private static string Date(DateTime value)
    {
        // The value is formatted as given with a literal UTC suffix, not converted; the invariant
        // culture keeps the output independent of the machine's locale.
        return value.ToString("yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture);
    }

    private static string Text(string value)
    {
        // Escapes the characters Markdown reads as cell separators, emphasis, code, links or HTML,
        // and turns CR and LF into spaces so a value cannot end a row or heading early: "a|b"
        // becomes "a\|b".
        var builder = new StringBuilder(value.Length + 8);
        foreach (char c in value) {
            switch (c) {
                case '\r':
                case '\n':
                    builder.Append(' ');
                    break;

                case '|':
                case '\\':
                case '`':
                case '*':
                case '_':
                case '[':
                case ']':
                case '<':
                case '>':
                    builder.Append('\\').Append(c);
                    break;

                default:
                    builder.Append(c);
                    break;
            }
        }

        return builder.ToString();
    }

    private static string Code(string value)
    {
        // A backtick cannot be escaped inside a code span, so it becomes an apostrophe. '|' is
        // still escaped because table cells split on it even inside code spans.
        string inner = value.Replace('`', '\'').Replace("|", "\\|").Replace('\r', ' ').Replace('\n', ' ');
        return "`" + inner + "`";
    }
}
