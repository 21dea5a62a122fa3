/*
 * Picks the serializer, content type and file extension for a report format. Any format other than
 * SARIF or Markdown falls back to JSON, so the three methods always agree.
 */
namespace Draretix.SecurityAnalysis.Reporting;

public static class SecurityReportExporter
{
    public static string Export(SecurityReportDocument document, SecurityReportFormat format)
    {
        // Unlisted or undefined enum values are exported as JSON rather than rejected.
        return format switch {
            SecurityReportFormat.Sarif => SecurityReportSarif.Serialize(document),
            SecurityReportFormat.Markdown => SecurityReportMarkdown.Serialize(document),
            _ => SecurityReportJson.Serialize(document)
        };
    }

    public static string ContentType(SecurityReportFormat format)
    {
        return format switch {
            SecurityReportFormat.Sarif => "application/sarif+json",
            SecurityReportFormat.Markdown => "text/markdown",
            _ => "application/json"
        };
    }

    public static string Extension(SecurityReportFormat format)
    {
        return format switch {
            SecurityReportFormat.Sarif => "sarif",
            SecurityReportFormat.Markdown => "md",
            _ => "json"
        };
    }
}
