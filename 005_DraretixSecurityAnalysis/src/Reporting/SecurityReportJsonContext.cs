using System.Text.Json.Serialization;

namespace Draretix.SecurityAnalysis.Reporting;

[JsonSerializable(typeof(SecurityReportDocument))]
internal sealed partial class SecurityReportJsonContext : JsonSerializerContext
{
}
