namespace Draretix.SecurityAnalysis.Reporting;

using System;
using System.Linq;

/// <summary>
/// Build options for the document : identification (tool version, capture source, clock) and the CI gating.
/// </summary>
public sealed class SecurityReportBuildOptions
{
    /// <summary>Tool version recorded in the document.</summary>
    public string? ToolVersion { get; init; }

    /// <summary>What was inspected (ex: "capture: session.fxzy", "live: http://localhost:44130/").</summary>
    public string? Source { get; init; }

    /// <summary>Generation time of the document (UTC).</summary>
    public DateTime? GeneratedUtc { get; init; }

    /// <summary>
    /// Severity threshold for CI gating : findings at this level or above make the build fail. <c>null</c> does not gate.
    /// </summary>
    public SecuritySeverity? FailOn { get; init; }

    /// <summary>
    /// Previous document for <see cref="NewOnly"/> gating.
    /// </summary>
    public SecurityReportDocument? Baseline { get; init; }

    /// <summary>Gate only on findings absent from <see cref="Baseline"/>.</summary>
    public bool NewOnly { get; init; }
}
