/*
 * Pairs a rule with its enabled flag; the single-argument constructor leaves Enabled false.
 */
using System.Text.Json.Serialization;
using Draretix.Rules;

namespace Draretix.Desktop.Services.Rules;

public class RuleContainer
{
    public RuleContainer(Draretix.Rules.Rule rule)
    {
        Rule = rule;
    }

    /// <summary>
    /// Used when deserializing JSON, so both the rule and the enabled flag come from the payload.
    /// </summary>
    [JsonConstructor]
    public RuleContainer(Draretix.Rules.Rule rule, bool enabled)
    {
        Rule = rule;
        Enabled = enabled;
    }

    public Rule Rule { get; }

    public bool  Enabled { get; }
}
