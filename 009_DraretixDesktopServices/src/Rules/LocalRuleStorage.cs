/*
 * Reads and writes the rule list as one JSON array. Each read parses every entry's YAML back into
 * a rule and restores its stored id, and each update rewrites the whole file. Both file accesses
 * run inside a CrossProcessFileGuard named Rules. The Task-returning methods do their work
 * synchronously and return completed tasks.
 */
using System.Text.Json;
using Draretix.Rules;

namespace Draretix.Desktop.Services.Rules;

/// <summary>
/// Persists the rules in rules.json under PathConfig.RootDirectory: for each rule its id, its
/// enabled flag and its YAML (the rule file format).
/// </summary>
public class LocalRuleStorage : IRuleStorage
{
    private static readonly JsonSerializerOptions SerializerOptions = new() { WriteIndented = true };

    private readonly RuleConfigParser _parser;
    private readonly CrossProcessFileGuard _guard = new("Rules");
    private readonly string _filePath;

    public LocalRuleStorage(RuleConfigParser parser)
        : this(parser, Path.Combine(Environment.ExpandEnvironmentVariables(PathConfig.RootDirectory), "rules.json"))
    {
    }

    /// <summary>
    /// Uses the path exactly as given, with no environment-variable expansion.
    /// </summary>
    public LocalRuleStorage(RuleConfigParser parser, string filePath)
    {
        _parser = parser;
        _filePath = filePath;
    }

    public Task<List<RuleContainer>> ReadRules()
    {
        // A missing file or a JSON null gives an empty list; malformed JSON throws from the
        // deserializer.
        var entries = _guard.Execute(() => File.Exists(_filePath)
            ? JsonSerializer.Deserialize<List<StoredRule>>(File.ReadAllText(_filePath), SerializerOptions)
            : null) ?? new List<StoredRule>();

        var result = new List<RuleContainer>();

        foreach (var entry in entries) {
            // A rule that no longer parses is skipped rather than failing the whole list.
            var rule = _parser.TryGetRuleFromYaml(entry.Yaml, out _);

            if (rule == null)
                continue;

            // The id comes from the stored entry, not from the YAML.
            rule.Identifier = entry.Id;
            result.Add(new RuleContainer(rule, entry.Enabled));
        }

        return Task.FromResult(result);
    }

    public Task Update(ICollection<RuleContainer> rules)
    {
        // The YAML is produced before the guard is entered, so only the directory creation and the
        // file write run under it.
        var entries = rules.Select(r => new StoredRule(r.Rule.Identifier, r.Enabled, _parser.GetYamlFromRule(r.Rule))).ToList();

        _guard.Execute(() =>
        {
            // Creates the folder on the first save, when it doesn't exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            File.WriteAllText(_filePath, JsonSerializer.Serialize(entries, SerializerOptions));
        });

        return Task.CompletedTask;
    }

    private record StoredRule(Guid Id, bool Enabled, string Yaml);
}
