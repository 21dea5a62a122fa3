/*
 * Writes the same report document as a SARIF log with a single run. Each check becomes a rule, and
 * each current, fixed and muted finding becomes a result. The summary and baseline counts go in
 * the run's properties. CollectRules runs first so that every result's ruleIndex points into the
 * rules array, including checks that only findings name. Baseline status and mute level map to
 * SARIF's baselineState and suppressions. SecurityReportOrder.Rank turns a severity into both the
 * level and the security-severity score.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Draretix.SecurityAnalysis.Reporting;

/// <summary>
/// SARIF 2.1.0, the format consumed by GitHub code scanning and most security dashboards. The summary of the
/// <see cref="SecurityReportDocument"/> is carried in the run properties.
/// </summary>
public static class SecurityReportSarif
{
    private const string SchemaUri = "https://json.schemastore.org/sarif-2.1.0.json";

    /// <summary>
    /// Each result stores its fingerprint under this name in partialFingerprints, so results from
    /// different scans are compared under the same name.
    /// </summary>
    private const string FingerprintName = "draretixFinding/v1";

    public static string Serialize(SecurityReportDocument document)
    {
        using var stream = new MemoryStream();
        // Disposing the writer at the end of this block flushes it, which has to happen before the
        // stream is read below. The relaxed encoder leaves characters such as '<', '&' and
        // non-ASCII text unescaped, so excerpts stay readable in the file.
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions {
                   Indented = true,
                   Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
               })) {
            Write(writer, document);
        }

        // GetBuffer returns the underlying array, which can be longer than the data written, so
        // only Length bytes are decoded.
        return Encoding.UTF8.GetString(stream.GetBuffer(), 0, (int) stream.Length);
    }

    private static void Write(Utf8JsonWriter writer, SecurityReportDocument document)
    {
        // Results can reference checks that are not listed in the document.
        var rules = CollectRules(document);
        // Maps each rule id to its position in rules, ignoring case as CollectRules does, so
        // WriteResult can emit the ruleIndex that SARIF uses to point into the rules array.
        var ruleIndexes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < rules.Count; i++) {
            ruleIndexes[rules[i].Id] = i;
        }

        writer.WriteStartObject();
        writer.WriteString("$schema", SchemaUri);
        writer.WriteString("version", "2.1.0");
        writer.WriteStartArray("runs");
        writer.WriteStartObject();

        writer.WriteStartObject("tool");
        writer.WriteStartObject("driver");
        writer.WriteString("name", document.Tool);
        writer.WriteString("informationUri", "https://www.draretix.example");
        if (!string.IsNullOrEmpty(document.ToolVersion)) {
            writer.WriteString("version", document.ToolVersion);
        }

        writer.WriteStartArray("rules");
        foreach (var check in rules) {
            WriteRule(writer, check);
        }

        writer.WriteEndArray();
        writer.WriteEndObject();
        writer.WriteEndObject();

        // Every finding in the three lists below had its check added to rules by CollectRules, so
        // the ruleIndexes lookup in WriteResult always finds it.
        writer.WriteStartArray("results");
        foreach (var finding in document.Findings) {
            WriteResult(writer, finding, ruleIndexes);
        }

        // Obsolete findings carry a baselineState so that consumers can tell them apart from the
        // findings that are present again. Muted findings are sent as suppressed results.
        foreach (var finding in document.FixedFindings ?? Enumerable.Empty<SecurityReportFinding>()) {
            WriteResult(writer, finding, ruleIndexes);
        }

        foreach (var finding in document.MutedFindings) {
            WriteResult(writer, finding, ruleIndexes);
        }

        writer.WriteEndArray();
        // The run properties carry what the Markdown report puts in its header. DateTime values
        // are written in ISO 8601 form by Utf8JsonWriter, and the gate and comparison fields
        // appear only when present.
        writer.WriteStartObject("properties");
        writer.WriteString("generatedUtc", document.GeneratedUtc);
        if (document.Source is not null) {
            writer.WriteString("source", document.Source);
        }

        writer.WriteNumber("exchangeCount", document.ExchangeCount);
        writer.WriteString("checkSetVersion", document.CheckSet.Version);
        writer.WriteNumber("high", document.Summary.High);
        writer.WriteNumber("medium", document.Summary.Medium);
        writer.WriteNumber("low", document.Summary.Low);
        writer.WriteNumber("info", document.Summary.Info);
        writer.WriteNumber("muted", document.Summary.Muted);
        if (document.Summary.Gate is not null) {
            writer.WriteString("failOn", document.Summary.FailOn);
            writer.WriteString("gate", document.Summary.Gate);
        }

        if (document.Comparison is { } comparison) {
            writer.WriteString("baselineGeneratedUtc", comparison.BaselineGeneratedUtc);
            writer.WriteNumber("new", comparison.New);
            writer.WriteNumber("worsened", comparison.Worsened);
            writer.WriteNumber("unchanged", comparison.Unchanged);
            writer.WriteNumber("fixed", comparison.Fixed);
            writer.WriteBoolean("newOnly", comparison.NewOnly);
        }

        writer.WriteEndObject();

        writer.WriteEndObject();
        writer.WriteEndArray();
        writer.WriteEndObject();
    }

    /// <summary>
    /// The list starts from the checks the document describes. For each check id that only findings
    /// mention, it appends a minimal rule holding the id and the title of the first finding seen.
    /// The order is Checks first, then first appearance across current, fixed and muted findings.
    /// </summary>
    private static List<SecurityReportCheck> CollectRules(SecurityReportDocument document)
    {
        var rules = new List<SecurityReportCheck>(document.Checks);
        var known = rules.Select(r => r.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var findings = document.Findings.Concat(document.FixedFindings ?? Enumerable.Empty<SecurityReportFinding>())
                              .Concat(document.MutedFindings);
        foreach (var finding in findings) {
            if (known.Add(finding.CheckId)) {
                rules.Add(new SecurityReportCheck { Id = finding.CheckId, Title = finding.Title });
            }
        }

        return rules;
    }

    private static void WriteRule(Utf8JsonWriter writer, SecurityReportCheck rule)
    {
        writer.WriteStartObject();
        writer.WriteString("id", rule.Id);
        writer.WriteStartObject("shortDescription");
        writer.WriteString("text", rule.Title);
        writer.WriteEndObject();
        if (!string.IsNullOrEmpty(rule.Description)) {
            writer.WriteStartObject("fullDescription");
            writer.WriteString("text", rule.Description);
            writer.WriteEndObject();
        }

        if (!string.IsNullOrEmpty(rule.Remediation)) {
            writer.WriteStartObject("help");
            writer.WriteString("text", rule.Remediation);
            writer.WriteEndObject();
        }

        if (!string.IsNullOrEmpty(rule.DocumentationUrl)) {
            writer.WriteString("helpUri", rule.DocumentationUrl);
        }

        // The default level follows the check's default severity: rank 3 gives error, 2 gives
        // warning and any other rank gives note.
        int rank = SecurityReportOrder.Rank(rule.DefaultSeverity);
        writer.WriteStartObject("defaultConfiguration");
        writer.WriteString("level", Level(rank));
        writer.WriteEndObject();

        writer.WriteStartObject("properties");
        if (rule.Category is not null) {
            writer.WriteString("category", rule.Category);
        }

        writer.WriteStartArray("tags");
        writer.WriteStringValue("security");
        if (!string.IsNullOrEmpty(rule.Cwe)) {
            // The CWE id is lowercased after an "external/cwe/" prefix, so "CWE-614" gives the tag
            // "external/cwe/cwe-614".
            writer.WriteStringValue("external/cwe/" + rule.Cwe.ToLowerInvariant());
        }

        writer.WriteEndArray();

        // GitHub code scanning orders its alerts by this score, not by `level`.
        writer.WriteString("security-severity", SecuritySeverityScore(rank));
        writer.WriteEndObject();

        writer.WriteEndObject();
    }

    private static void WriteResult(Utf8JsonWriter writer, SecurityReportFinding finding,
                                    Dictionary<string, int> ruleIndexes)
    {
        int rank = SecurityReportOrder.Rank(finding.Severity);

        writer.WriteStartObject();
        writer.WriteString("ruleId", finding.CheckId);
        // ruleIndex must equal the rule's position in the rules array written above; the lookup
        // relies on CollectRules having added every finding's check.
        writer.WriteNumber("ruleIndex", ruleIndexes[finding.CheckId]);
        writer.WriteString("level", Level(rank));
        writer.WriteStartObject("message");
        writer.WriteString("text", Message(finding));
        writer.WriteEndObject();

        // A security flaw is an aggregate over exchanges, not a point in the code. The endpoint
        // is the most useful anchor a viewer has, so it is used as the location of each result.
        if (!string.IsNullOrEmpty(finding.Url)) {
            writer.WriteStartArray("locations");
            writer.WriteStartObject();
            writer.WriteStartObject("physicalLocation");
            writer.WriteStartObject("artifactLocation");
            writer.WriteString("uri", finding.Url);
            writer.WriteEndObject();
            writer.WriteEndObject();
            writer.WriteEndObject();
            writer.WriteEndArray();
        }

        // The same flaw keeps the same fingerprint from one scan to the next, and GitHub code
        // scanning ties an alert to a finding through it instead of through a line number.
        writer.WriteStartObject("partialFingerprints");
        writer.WriteString(FingerprintName, finding.Fingerprint);
        writer.WriteEndObject();

        // Maps the report's status words onto SARIF baselineState: worsened becomes "updated" and
        // fixed becomes "absent". Any other status, including none, writes no baselineState.
        string? baselineState = finding.Status switch {
            "new" => "new",
            "worsened" => "updated",
            "unchanged" => "unchanged",
            "fixed" => "absent",
            _ => null
        };
        if (baselineState is not null) {
            writer.WriteString("baselineState", baselineState);
        }

        // Any mute level marks the result as suppressed with kind external, meaning the
        // suppression is kept outside the analysed artefact; the justification names the mute
        // level.
        if (finding.MuteLevel is not null) {
            writer.WriteStartArray("suppressions");
            writer.WriteStartObject();
            writer.WriteString("kind", "external");
            writer.WriteString("justification", "Muted in Draretix (" + finding.MuteLevel + " level)");
            writer.WriteEndObject();
            writer.WriteEndArray();
        }

        writer.WriteStartObject("properties");
        writer.WriteString("severity", finding.Severity);
        writer.WriteString("host", finding.Host);
        if (finding.Key is not null) {
            writer.WriteString("key", finding.Key);
        }

        writer.WriteString("scope", finding.Scope);
        writer.WriteBoolean("thirdParty", finding.ThirdParty);
        writer.WriteNumber("occurrences", finding.Occurrences);
        if (finding.PreviousSeverity is not null) {
            writer.WriteString("previousSeverity", finding.PreviousSeverity);
        }

        // Evidence location, name and excerpt are flattened into properties, while the evidence
        // note goes into the message text.
        if (finding.Evidence is { } evidence) {
            writer.WriteString("evidenceLocation", evidence.Location);
            writer.WriteString("evidenceName", evidence.Name);
            if (evidence.Excerpt is not null) {
                writer.WriteString("evidenceExcerpt", evidence.Excerpt);
            }
        }

        writer.WriteEndObject();

        writer.WriteEndObject();
    }

    private static string Message(SecurityReportFinding finding)
    {
        // A finding titled "Cookie without Secure" on host "shop.example.com" with key "sid", seen
        // once, gives "Cookie without Secure on shop.example.com (sid). Seen once."
        var message = new StringBuilder(finding.Title);
        message.Append(" on ").Append(finding.Host);
        if (finding.Key is not null) {
            message.Append(" (").Append(finding.Key).Append(')');
        }

        if (!string.IsNullOrEmpty(finding.Evidence?.Note)) {
            message.Append(": ").Append(finding.Evidence!.Note);
        }

        message.Append(finding.Occurrences == 1 ? ". Seen once." : $". Seen {finding.Occurrences} times.");
        return message.ToString();
    }

    private static string Level(int rank)
    {
        // Ranks 3 and 2 map to error and warning; every other rank value becomes note.
        return rank switch {
            3 => "error",
            2 => "warning",
            _ => "note"
        };
    }

    private static string SecuritySeverityScore(int rank)
    {
        // Rank 3 gives 8.0, 2 gives 5.0, 1 gives 3.0 and any other rank gives 1.0, so the score
        // orders results the same way the rank does.
        return rank switch {
            3 => "8.0",
            2 => "5.0",
            1 => "3.0",
            _ => "1.0"
        };
    }
}
