/*
 * The output formats a security report can be written in.
 */
namespace Draretix.SecurityAnalysis.Reporting;

public enum SecurityReportFormat
{
    Json,
    Sarif,
    Markdown
}
