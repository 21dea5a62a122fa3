/*
 * Shapes of one finding, its evidence and one check description as they are written to the report.
 */
using System.Collections.Generic;

namespace Draretix.SecurityAnalysis.Reporting;

public sealed class SecurityReportFinding
{
    /// <summary>
    ///  Stable identifier of the issue, see <see cref="SecurityFinding.GetFingerprint" />.
    /// </summary>
    public string Fingerprint { get; set; } = string.Empty;

    public string CheckId { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    /// <summary>
    /// Holds a severity name; SecurityReportOrder.Rank gives an unknown name rank 0, which the
    /// summary counts as Info.
    /// </summary>
    public string Severity { get; set; } = nameof(SecuritySeverity.Info);

    public string Host { get; set; } = string.Empty;

    /// <summary>
    /// Null when the finding has no key; in sorting, a null key comes before any other key.
    /// </summary>
    public string? Key { get; set; }

    public string Scope { get; set; } = nameof(SecurityFindingScope.Exchange);

    public bool ThirdParty { get; set; }

    /// <summary>
    /// Counts every hit of the grouped issue and can exceed the number of ExchangeIds; fixed
    /// findings carry an empty ExchangeIds list.
    /// </summary>
    public int Occurrences { get; set; }

    /// <summary>
    ///  Exchanges backing the issue, capped at <see cref="SecurityReportCollector.MaxExchangeIds" />.
    /// </summary>
    public List<int> ExchangeIds { get; set; } = new();

    // First occurrence. Query string is stripped, query values can carry tokens.
    public string? Url { get; set; }

    /// <summary>
    /// Describes only the first occurrence; an empty excerpt is stored as null.
    /// </summary>
    public SecurityReportEvidence? Evidence { get; set; }

    // "new", "unchanged", "worsened", "fixed". Null without a baseline.
    public string? Status { get; set; }

    // Severity in the baseline, for "worsened" findings.
    public string? PreviousSeverity { get; set; }

    // "archive" or "user", for muted findings.
    public string? MuteLevel { get; set; }
}

public sealed class SecurityReportEvidence
{
    public string Location { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string? Excerpt { get; set; }

    public string? Note { get; set; }
}

public sealed class SecurityReportCheck
{
    /// <summary>
    /// Checks with no known descriptor carry only Id and Title, and the other fields stay null.
    /// </summary>
    public string Id { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public string? Category { get; set; }

    public string? DefaultSeverity { get; set; }

    public string? Description { get; set; }

    public string? Remediation { get; set; }

    public string? Cwe { get; set; }

    public string? DocumentationUrl { get; set; }
}
