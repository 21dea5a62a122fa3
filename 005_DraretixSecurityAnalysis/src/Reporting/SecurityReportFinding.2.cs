/*
 * Flattens a Finding and its evidence into a report record of plain settable values, so the report
 * keeps the values rather than the Finding object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Draretix.SecurityAnalysis.Findings;

namespace Draretix.SecurityAnalysis.Reporting;

public class SecurityReportFinding
{
    public SecurityReportFinding()
    {
    }

    /// <summary>
    /// The given id becomes the report entry's own Id, while the source finding's id goes to
    /// FindingId.
    /// </summary>
    public SecurityReportFinding(
        string id,
        Finding finding,
        IReadOnlyCollection<SecurityReportEvidence>? customEvidences)
    {
        Id = id;
        FindingId = finding.Id;
        Title = finding.Title;
        DescriptionMarkdown = finding.DescriptionMarkdown;
        Severity = finding.Severity;
        Category = finding.Category;
        Confidence = finding.Confidence;
        RuleId = finding.RuleId;
        Phase = finding.Phase;
        ExchangeId = finding.ExchangeId;
        TargetHost = finding.TargetHost;
        Timestamp = finding.Timestamp;
        RemediationMarkdown = finding.RemediationMarkdown;
        Notes = finding.Notes;
        // Null evidence becomes an empty array, and otherwise ToArray takes a snapshot, so later
        // changes to the caller's collection don't reach the report.
        Evidences = (customEvidences ?? Array.Empty<SecurityReportEvidence>()).ToArray();
    }

    /// <summary>
    /// The parameterless constructor keeps this fresh GUID string, and the other constructor
    /// overwrites it with the given id.
    /// </summary>
    public string Id { get; set; } = System.Guid.NewGuid().ToString();
    public string? FindingId { get; set; }
    public string? Title { get; set; }
    public string? DescriptionMarkdown { get; set; }
    public string? Severity { get; set; }
    public string? Category { get; set; }
    public string? Confidence { get; set; }
    public string? RuleId { get; set; }
    public string? Phase { get; set; }
    public int? ExchangeId { get; set; }
    public string? TargetHost { get; set; }
    public System.DateTime Timestamp { get; set; }
    public string? RemediationMarkdown { get; set; }
    public string? Notes { get; set; }
    /// <summary>
    /// An empty default keeps Evidences non-null unless null is assigned.
    /// </summary>
    public IReadOnlyCollection<SecurityReportEvidence> Evidences { get; set; } = Array.Empty<SecurityReportEvidence>();
}
