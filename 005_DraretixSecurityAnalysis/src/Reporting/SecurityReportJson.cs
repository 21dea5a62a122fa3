/*
 * Writes a report document to JSON and reads one back through the shared serializer context.
 * Parsing runs in stages. A raw JsonDocument pass checks the root's shape. The typed binder then
 * fills the document, and the schema version must equal 1. Finally, absent sections are replaced
 * with empty ones and incomplete findings are filtered out. Every failure reaches callers as
 * SecurityReportFormatException, and a returned document always has non-null sections and
 * collections.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Draretix.SecurityAnalysis.Reporting;

/// <summary>
/// Serialization for the security-report artifact (<see cref="SecurityReportDocument"/>): how a
/// report is written and how one is read back. A document that is not a security report, or
/// that carries a format version other than the supported one, fails cleanly; unknown JSON
/// members are ignored.
/// </summary>
public static class SecurityReportJson
{
    // camelCase member names, nulls omitted, indented output; the reader matches member names
    // case-insensitively.
    private static readonly SecurityReportJsonContext Context =
        new(new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            WriteIndented = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        });

    /// <summary>
    /// Uses the same context as Parse, so the camelCase names written here are the names Parse
    /// looks up.
    /// </summary>
    public static string Serialize(SecurityReportDocument document)
        => JsonSerializer.Serialize(document, Context.SecurityReportDocument);

    /// <summary>
    /// Reads a report document: throws <see cref="SecurityReportFormatException"/> when the
    /// input is not a security report, and also when its format version is not the one this
    /// version understands. Unknown members are ignored.
    /// </summary>
    public static SecurityReportDocument Parse(string json)
    {
        SecurityReportDocument? document;
        try
        {
            // The JsonDocument is disposed when the try block ends, so binding from its
            // RootElement must happen inside this scope.
            using var parsed = JsonDocument.Parse(json);
            // Structural check before the typed binding: the binder does not surface required-
            // member violations at the top level, so a non-report JSON object would otherwise
            // bind into a document with null required keys and break downstream silently.
            if (parsed.RootElement.ValueKind != JsonValueKind.Object
                || !TryGetProperty(parsed.RootElement, "schemaVersion", out var versionElement)
                || versionElement.ValueKind != JsonValueKind.Number
                || !TryGetProperty(parsed.RootElement, "findings", out var findingsElement)
                || findingsElement.ValueKind != JsonValueKind.Array)
            {
                throw new SecurityReportFormatException("This file is not a Draretix security report.");
            }

            // Binding matches names case-insensitively, consistent with TryGetProperty, so a root
            // with "SchemaVersion" passes both the shape check and the binding.
            document = JsonSerializer.Deserialize(parsed.RootElement, Context.SecurityReportDocument);
        }
        catch (JsonException ex)
        {
            // Covers both malformed text from JsonDocument.Parse and type mismatches during
            // binding; the original error is kept as the inner exception.
            throw new SecurityReportFormatException("This file is not a Draretix security report.", ex);
        }

        // A document that did not bind gets the same wording as a bad file rather than a
        // naked deserializer message.
        if (document is null)
        {
            throw new SecurityReportFormatException("This file is not a Draretix security report.");
        }

        // Established before the missing-member repairs below: a report of another version
        // may drop or reshape members this version needs, and must be refused, not analysed
        // out of misread state.
        if (document.SchemaVersion != SecurityReportDocument.CurrentSchemaVersion)
        {
            // Only version 1 passes. A file with version 2 gets "format version 2; … reads up to
            // 1", and version 0 or a negative value is refused the same way.
            throw new SecurityReportFormatException(
                $"This security report has format version {document.SchemaVersion}; " +
                "this version of Draretix reads up to 1.");
        }

        // Members the schema marks required can still be absent in sources that bypass the
        // strict deserializer (a hand-edited file, a partial producer), and a null array would
        // fail on first enumeration well after loading. Incomplete entries are also removed
        // from the finding arrays.
        document.CheckSet ??= new SecurityReportCheckSet();
        // Runs after the CheckSet line because that line guarantees CheckSet is non-null here.
        document.CheckSet.Ids ??= [];
        document.Options ??= new SecurityReportOptions();
        document.Summary ??= new SecurityReportSummary();
        // Clean always returns a new list, so a missing array becomes empty. For example, [null,
        // {fingerprint:"a"}, {fingerprint:"a", checkId:"x"}] keeps only the third entry.
        document.Findings = Clean(document.Findings);
        document.MutedFindings = Clean(document.MutedFindings);
        document.Checks ??= [];

        return document;
    }

    // Entries the schema requires can still be absent on the wire (a partial producer or a
    // hand edit); null entries and entries without a fingerprint or check id are dropped.
    private static List<SecurityReportFinding> Clean(List<SecurityReportFinding>? findings)
        => (findings ?? [])
            .Where(f => f is not null
                        && !string.IsNullOrEmpty(f.Fingerprint)
                        && !string.IsNullOrEmpty(f.CheckId))
            .ToList();

    /// <summary>
    /// Scans the members in order and returns the first name that matches ignoring case. If a name
    /// appears twice in different casing, the earlier one wins.
    /// </summary>
    private static bool TryGetProperty(JsonElement element, string name, out JsonElement value)
    {
        foreach (var property in element.EnumerateObject())
        {
            if (property.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        }

        // The default element has kind Undefined; callers read it only after a true result.
        value = default;
        return false;
    }
}
