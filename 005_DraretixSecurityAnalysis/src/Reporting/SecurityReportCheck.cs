/*
 * Report sections for the check set, options, mutes, summary and baseline comparison, filled in by
 * the collector and the comparer.
 */
using System.Collections.Generic;

namespace Draretix.SecurityAnalysis.Reporting;

/// <summary>
///  Which checks ran, and with what configuration.
///  Without this section a clean report and a missing one are telling different stories.
/// </summary>
public sealed class SecurityReportCheckSet
{
    /// <summary>
    ///  Short hash of the checks IDs that ran, stable across runs of the same binary.
    /// </summary>
    public string Version { get; set; } = string.Empty;

    /// <summary>
    /// In the analyzer's order; Version is hashed from a sorted copy.
    /// </summary>
    public List<string> Ids { get; set; } = new();
}

public sealed class SecurityReportOptions
{
    /// <summary>
    /// Sorted ignoring case when the report is built.
    /// </summary>
    public List<string> DisabledChecks { get; set; } = new();

    public List<string> InScopeHosts { get; set; } = new();

    public int CertificateExpiryDays { get; set; }

    public List<SecurityReportMute> Mutes { get; set; } = new();
}

public sealed class SecurityReportMute
{
    public string Host { get; set; } = string.Empty;

    public string CheckId { get; set; } = string.Empty;

    public string? Key { get; set; }

    // "archive" or "user".
    public string? Level { get; set; }
}

public sealed class SecurityReportSummary
{
    public int High { get; set; }

    public int Medium { get; set; }

    public int Low { get; set; }

    public int Info { get; set; }

    /// <summary>
    /// Counts active findings only, so High, Medium, Low and Info add up to it; muted ones are
    /// counted in Muted.
    /// </summary>
    public int Total { get; set; }

    public int Muted { get; set; }

    /// <summary>
    /// Name of the gate's severity threshold, null when no gate was requested.
    /// </summary>
    public string? FailOn { get; set; }

    /// <summary>
    ///  "passed" or "failed", only set when a gate was requested.
    /// </summary>
    public string? Gate { get; set; }
}

public sealed class SecurityReportComparison
{
    public System.DateTime BaselineGeneratedUtc { get; set; }

    public string? BaselineSource { get; set; }

    /// <summary>
    /// These counts are taken before NewOnly removes unchanged findings, so they describe the full
    /// comparison.
    /// </summary>
    public int New { get; set; }

    public int Worsened { get; set; }

    public int Unchanged { get; set; }

    public int Fixed { get; set; }

    public bool NewOnly { get; set; }

    /// <summary>
    /// IDs are matched ignoring case against the baseline's check set.
    /// </summary>
    public List<string> ChecksAddedSinceBaseline { get; set; } = new();

    public List<string> ChecksRemovedSinceBaseline { get; set; } = new();
}
