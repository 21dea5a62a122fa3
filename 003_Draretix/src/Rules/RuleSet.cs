namespace Draretix.Rules
{
    /// <summary>
    /// The content of a rule file: a list of rules.
    /// </summary>
    public class RuleSet
    {
        public RuleSet(params Rule[] rules)
        {
            Rules = rules;
        }

        public Rule[] Rules { get; }
    }
}
