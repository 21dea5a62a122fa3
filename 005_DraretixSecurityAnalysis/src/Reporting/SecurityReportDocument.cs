/*
 * Root of a report: run metadata, the check set and options, the summary, the finding lists and
 * the check descriptions.
 */
using System;
using System.Collections.Generic;

namespace Draretix.SecurityAnalysis.Reporting;

/// <summary>
///  The security report of one capture.
/// </summary>
public sealed class SecurityReportDocument
{
    public const int CurrentSchemaVersion = 1;

    public const string ToolName = "Draretix";

    public int SchemaVersion { get; set; } = CurrentSchemaVersion;

    public string Tool { get; set; } = ToolName;

    public string? ToolVersion { get; set; }

    public DateTime GeneratedUtc { get; set; }

    public string? Source { get; set; }

    public int ExchangeCount { get; set; }

    public int BodiesChecked { get; set; }

    public SecurityReportCheckSet CheckSet { get; set; } = new();

    public SecurityReportOptions Options { get; set; } = new();

    public SecurityReportSummary Summary { get; set; } = new();

    /// <summary>
    /// Null unless the report was compared against a baseline.
    /// </summary>
    public SecurityReportComparison? Comparison { get; set; }

    public List<SecurityReportFinding> Findings { get; set; } = new();

    /// <summary>
    /// Kept out of Findings, the severity counts and the gate.
    /// </summary>
    public List<SecurityReportFinding> MutedFindings { get; set; } = new();

    /// <summary>
    ///  Findings of the baseline that are no longer present in the last run.
    /// </summary>
    public List<SecurityReportFinding>? FixedFindings { get; set; }

    /// <summary>
    /// Describes each check ID that appears in any finding list, fixed ones included.
    /// </summary>
    public List<SecurityReportCheck> Checks { get; set; } = new();
}
