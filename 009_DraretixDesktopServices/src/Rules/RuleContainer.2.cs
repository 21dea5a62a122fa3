/*
 * Wraps a rule with an enabled flag. The JSON constructor restores both values, while the
 * one-argument constructor leaves Enabled false.
 */
using System.Text.Json.Serialization;
using Draretix.Rules;

namespace Draretix.Desktop.Services.Rules
{
    public class RuleContainer
    {
        public RuleContainer(Rule rule)
        {
            Rule = rule;
        }

        [JsonConstructor]
        public RuleContainer(Rule rule, bool enabled)
        {
            Rule = rule;
            Enabled = enabled;
        }

        public Rule Rule { get; } 

        public bool Enabled { get; }
    }
}
