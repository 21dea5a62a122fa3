/*
 * Exposes the app's rules to MCP clients as tools: it lists stored rules, builds a catalog of
 * action types by reflection, validates rule YAML, and adds, enables, disables or deletes rules.
 * The read tools only read storage or parse input. Each write tool first calls RequireControl,
 * then reads every stored container, builds a new list and writes it back with Update, and then
 * passes the enabled ids to the active rule manager with noReloadRequest. The shared Parse helper
 * chooses between a single rule and a 'rules:' list, and it returns either rules or error objects,
 * never both. SafeYaml and TryCreate swallow exceptions, so one bad rule or action type cannot
 * fail a whole listing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Draretix.Desktop.Mcp.Dispatch;
using Draretix.Desktop.Services;
using Draretix.Desktop.Services.Rules;
using Draretix.Rules;
using Draretix.Rules.Filters;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace Draretix.Desktop.Mcp.Tools;

[McpServerToolType]
public sealed class RuleTools
{
    //------------------------------------------------------------------
    [McpServerTool(Name = "draretix_list_rules", Title = "List rules", ReadOnly = true, Idempotent = true)]
    [Description(
        "Lists the rules configured in the app (filter + action), with their id, enabled state and YAML. " +
        "Enabled rules are applied live to captured traffic.")]
    public static async Task<object> ListRules(IRuleStorage ruleStorage, RuleConfigParser parser)
    {
        // Each container pairs a rule with its enabled flag, and the output keeps the storage
        // order.
        var rules = await ruleStorage.ReadRules();

        // The yaml field is null when serialization throws, so one rule that cannot be serialized
        // still appears and does not break the listing.
        return rules.Select(c => new {
            id = c.Rule.Identifier,
            enabled = c.Enabled,
            name = c.Rule.Name,
            filter = c.Rule.Filter.FriendlyName,
            action = c.Rule.Action.FriendlyName,
            yaml = SafeYaml(parser, c.Rule)
        }).ToList();
    }

    //------------------------------------------------------------------
    [McpServerTool(Name = "draretix_describe_actions", Title = "List available action types", ReadOnly = true, Idempotent = true)]
    [Description(
        "Catalog of Draretix actions usable in rules (mock a response, add/remove headers, delay, throttle, redirect, " +
        "spoof DNS, forward to upstream proxy, inject script, set body, abort, ...): typeKind, description, lifecycle " +
        "scope and a YAML example. Optionally narrowed by a name/description substring.")]
    public static List<object> DescribeActions(
        RuleConfigParser parser,
        [Description("Optional substring, e.g. 'header', 'mock', 'delay'.")]
        string? contains = null)
    {
        // Only the assembly that defines Action is scanned, for concrete subclasses, and sorting
        // by type name keeps the catalog order the same across calls.
        var actionTypes = typeof(Draretix.Rules.Action).Assembly.GetTypes()
            .Where(t => !t.IsAbstract && typeof(Draretix.Rules.Action).IsAssignableFrom(t))
            .OrderBy(t => t.Name);

        var output = new List<object>();

        foreach (var type in actionTypes)
        {
            // Description, scope and examples start empty for each type, so a type that fails
            // construction is listed with only its name.
            string? description = null;
            string? scope = null;
            var examples = new List<object>();

            try
            {
                // TryCreate can return null when no public constructor exists, or it can throw,
                // and the catch below handles that.
                var instance = TryCreate(type);

                if (instance != null)
                {
                    description = instance.DefaultDescription;
                    scope = instance.ActionScope.ToString();

                    // At most two examples are shown, and each is wrapped in a Rule with
                    // AnyFilter.Default so the parser can serialize the action as a complete rule.
                    foreach (var example in instance.GetExamples().Take(2))
                    {
                        var yaml = SafeYaml(parser, new Rule(example.Action, AnyFilter.Default));
                        examples.Add(new { title = example.Description, yaml });
                    }
                }
            }
            catch
            {
                // Construction or validation failure — the action still appears with its type name.
            }

            // The filter runs after construction because the description is only known then; a
            // type is kept if its name or its description contains the text, ignoring case, and a
            // null description never matches, so such a type survives only through its name.
            if (contains != null &&
                !type.Name.Contains(contains, StringComparison.OrdinalIgnoreCase) &&
                description?.Contains(contains, StringComparison.OrdinalIgnoreCase) != true)
                continue;

            // An empty examples list is sent as null, not as an empty array.
            output.Add(new {
                typeKind = type.Name,
                description,
                lifecycleScope = scope,
                examples = examples.Count > 0 ? examples : null
            });
        }

        return output;
    }

    //------------------------------------------------------------------
    [McpServerTool(Name = "draretix_validate_rules", Title = "Validate rule YAML", ReadOnly = true, Idempotent = true)]
    [Description(
        "Parses rule YAML with Draretix's own parser and reports positioned errors, plus semantic warnings from each " +
        "action (e.g. an action that needs the BouncyCastle TLS engine). Returns the normalized YAML on success. " +
        "Always validate before draretix_add_rules.")]
    public static object ValidateRules(
        RuleConfigParser parser,
        DraretixSettingManager settingManager,
        [Description("Rule YAML. Either a single rule (filter:/action:) or a 'rules:' list.")]
        string yaml)
    {
        var (rules, parseErrors) = Parse(parser, yaml);

        // Parse errors are returned as data with valid false, while AddRules throws on the same
        // errors.
        if (parseErrors != null)
            return new { valid = false, errors = parseErrors };

        var warnings = new List<string>();
        // The startup settings are passed to each action's Validate so it can report warnings that
        // depend on the settings.
        var setting = settingManager.Current.StartupSetting;

        foreach (var rule in rules!)
        {
            try
            {
                // Each validation message is prefixed with the action's friendly name, and an
                // exception thrown while validating also becomes a warning, so valid stays true.
                foreach (var validation in rule.Action.Validate(setting, rule.Filter))
                    warnings.Add($"{rule.Action.FriendlyName}: {validation}");
            }
            catch (Exception ex)
            {
                warnings.Add($"{rule.Action.FriendlyName}: {ex.Message}");
            }
        }

        // normalizedYaml serializes all parsed rules together as one RuleSet.
        return new {
            valid = true,
            ruleCount = rules.Count,
            rules = rules.Select(r => new { filter = r.Filter.FriendlyName, action = r.Action.FriendlyName }),
            warnings = warnings.Count > 0 ? warnings : null,
            normalizedYaml = parser.GetYamlFromRuleSet(new RuleSet(rules.ToArray()))
        };
    }

    //------------------------------------------------------------------
    [McpServerTool(Name = "draretix_add_rules", Title = "Add rules from YAML", Destructive = false)]
    [Description("Adds one or more rules from YAML to the app and enables them immediately (they apply to new traffic). Validate with draretix_validate_rules first. Control tier.")]
    public static async Task<object> AddRules(
        McpAccess access,
        RuleConfigParser parser,
        IRuleStorage ruleStorage,
        ActiveRuleManager activeRuleManager,
        [Description("Rule YAML (single rule or 'rules:' list).")]
        string yaml,
        [Description("Add the rules disabled instead of enabled. Default false.")]
        bool disabled = false)
    {
        // Access is checked before any parsing or storage work.
        access.RequireControl("draretix_add_rules");

        var (rules, errors) = Parse(parser, yaml);

        if (errors != null)
            throw new McpException("Invalid rule YAML: " + string.Join("; ", errors.Select(e => (string)((dynamic)e).message!)));

        // New rules are appended after the existing ones, and existing containers are kept
        // unchanged.
        var containers = await ruleStorage.ReadRules();

        foreach (var rule in rules!)
            containers.Add(new RuleContainer(rule, !disabled));

        // The full list is stored before the selection changes, so the manager is updated only
        // after the write succeeds.
        await ruleStorage.Update(containers);

        // The selection is rebuilt from all enabled containers, not only the new ones, so it
        // matches storage; with disabled true the new rules are stored but left out of the
        // selection.
        activeRuleManager.SetCurrentSelection(
            containers.Where(c => c.Enabled).Select(c => c.Rule.Identifier),
            noReloadRequest: true);

        return new {
            ok = true,
            added = rules.Select(r => new { id = r.Identifier, filter = r.Filter.FriendlyName, action = r.Action.FriendlyName }),
            enabled = !disabled
        };
    }

    //------------------------------------------------------------------
    [McpServerTool(Name = "draretix_set_rule_enabled", Title = "Enable or disable rules", Destructive = false)]
    [Description("Enables or disables rules by id (from draretix_list_rules). Omit rule_ids to apply to all rules. Control tier.")]
    public static async Task<object> SetRuleEnabled(
        McpAccess access,
        IRuleStorage ruleStorage,
        ActiveRuleManager activeRuleManager,
        [Description("true to enable, false to disable.")]
        bool enabled,
        [Description("Rule ids. Omit for all rules.")]
        Guid[]? rule_ids = null)
    {
        access.RequireControl("draretix_set_rule_enabled");

        var containers = await ruleStorage.ReadRules();
        // A null rule_ids gives a null target, which updates every container, while an empty array
        // gives an empty set and changes nothing; ids that are not stored are ignored.
        var target = rule_ids?.ToHashSet();
        // Matching containers are replaced with new instances carrying the new flag, and the rest
        // pass through unchanged.
        var updated = containers.Select(c => target == null || target.Contains(c.Rule.Identifier)
            ? new RuleContainer(c.Rule, enabled)
            : c).ToList();

        await ruleStorage.Update(updated);

        activeRuleManager.SetCurrentSelection(
            updated.Where(c => c.Enabled).Select(c => c.Rule.Identifier),
            noReloadRequest: true);

        // Both counts are taken from the updated list, for example 3 of 5 rules enabled.
        return new { updated = true, enabledCount = updated.Count(c => c.Enabled), totalCount = updated.Count };
    }

    //------------------------------------------------------------------
    [McpServerTool(Name = "draretix_delete_rules", Title = "Delete rules", Destructive = true)]
    [Description("Permanently deletes rules by id. Control tier.")]
    public static async Task<object> DeleteRules(
        McpAccess access,
        IRuleStorage ruleStorage,
        ActiveRuleManager activeRuleManager,
        [Description("Rule ids to delete.")]
        Guid[] rule_ids)
    {
        access.RequireControl("draretix_delete_rules");

        var containers = await ruleStorage.ReadRules();
        // The hash set collapses duplicate ids, and ids that are not stored remove nothing: with 5
        // stored rules, 2 matching ids and 1 unknown id, deletedCount is 2 and remainingCount is
        // 3.
        var target = rule_ids.ToHashSet();

        var remaining = containers.Where(c => !target.Contains(c.Rule.Identifier)).ToList();
        var deleted = containers.Count - remaining.Count;

        await ruleStorage.Update(remaining);

        activeRuleManager.SetCurrentSelection(
            remaining.Where(c => c.Enabled).Select(c => c.Rule.Identifier),
            noReloadRequest: true);

        return new { deleted = true, deletedCount = deleted, remainingCount = remaining.Count };
    }

    //------------------------------------------------------------------
    // ---- helpers -------------------------------------------------------

    private static (List<Rule>? rules, List<object>? errors) Parse(RuleConfigParser parser, string? yaml)
    {
        // Null, empty or whitespace-only input is reported as an error before the parser is
        // called.
        if (string.IsNullOrWhiteSpace(yaml))
            return (null, new List<object> { new { message = "yaml is empty" } });

        // Shape detection: a rule set root is a YAML map containing a 'rules:' sequence.
        var hasRulesList = yaml.Split('\n').Any(l => l.TrimEnd().StartsWith("rules:", StringComparison.Ordinal));

        List<Rule> rules;

        // The check above looks only at the start of each line, because TrimEnd leaves leading
        // spaces; only an unindented 'rules:' line selects the rule-set parser, and an indented
        // one falls through to the single-rule parser.
        if (hasRulesList)
        {
            var set = parser.TryGetRuleSetFromYaml(yaml, out var setErrors);

            // A null set means parsing failed, and its reader errors are converted to the shared
            // error shape.
            if (set == null)
                return (null, ToErrors(setErrors));

            // Each entry in the set is expanded through GetAllRules, giving a flat list.
            rules = set.Rules.SelectMany(c => c.GetAllRules()).ToList();
        }
        else
        {
            var single = parser.TryGetRuleFromYaml(yaml, out var errors);

            if (single == null)
                return (null, ToErrors(errors));

            // A single rule is expanded the same way, so both paths return a flat list of rules.
            rules = single.GetAllRules().ToList();
        }

        // Input that parses but yields zero rules is still treated as an error.
        return rules.Count == 0
            ? (null, new List<object> { new { message = "no rule found; expected 'filter:' and 'action:' keys or a 'rules:' list" } })
            : (rules, null);
    }

    private static List<object> ToErrors(List<Draretix.Rules.RuleConfigReaderError>? readErrors)
    {
        // A null error list is treated as empty and then gets the fallback message below.
        var errors = (readErrors ?? new List<Draretix.Rules.RuleConfigReaderError>())
            .Select(e => (object)new {
                message = e.Message,
                line = (int?)e.Line,
                column = (int?)e.Column,
                path = e.Path
            })
            .ToList();

        // When parsing fails without a reported error, a generic message is added, so callers
        // always get at least one error with a message.
        if (errors.Count == 0)
            errors.Add(new { message = "unparseable rule YAML" });

        return errors;
    }

    // Returns null when the rule cannot be serialized to YAML.
    private static string? SafeYaml(RuleConfigParser parser, Rule rule)
    {
        try
        {
            return parser.GetYamlFromRule(rule);
        }
        catch
        {
            return null;
        }
    }

    // Parameterless first; else a best-effort instance so Validate()/GetExamples() can run.
    private static Draretix.Rules.Action? TryCreate(Type type)
    {
        // A parameterless constructor is preferred because it needs no made-up arguments.
        var parameterless = type.GetConstructor(Type.EmptyTypes);

        if (parameterless != null)
            return (Draretix.Rules.Action)parameterless.Invoke(null);

        // Otherwise the public instance constructor with the fewest parameters is used.
        var ctor = type.GetConstructors(BindingFlags.Public | BindingFlags.Instance)
            .OrderBy(c => c.GetParameters().Length)
            .FirstOrDefault();

        if (ctor == null)
            return null;

        // Placeholder arguments: strings get "example", value types their default, arrays an empty
        // array, and other reference types null; for example, a (string, int) constructor gets
        // ("example", 0).
        var args = ctor.GetParameters().Select(p =>
        {
            if (p.ParameterType == typeof(string)) return (object?)"example";
            if (p.ParameterType.IsValueType) return Activator.CreateInstance(p.ParameterType);
            return p.ParameterType.IsArray ? Array.CreateInstance(p.ParameterType.GetElementType()!, 0) : null;
        }).ToArray();

        // The constructor may reject these placeholders and throw, and DescribeActions catches
        // that.
        return (Draretix.Rules.Action)ctor.Invoke(args);
    }
}
