using System.Text.Json.Serialization;

namespace Draretix.SecurityAnalysis.Reporting;

// Source-generated serializer context for the security report schema.
[JsonSerializable(typeof(SecurityReportDocument))]
internal sealed partial class SecurityReportJsonContext : JsonSerializerContext
{
}
