using System.Text.Json.Serialization;
using Draretix.Rules.Filters;

namespace Draretix.Rules
{
    /// <summary>
    /// An action applied to the exchanges that its filter matches.
    /// </summary>
    public class Rule
    {
        [JsonConstructor]
        public Rule(Action action, Filter filter)
        {
            Action = action;
            Filter = filter;
        }

        public Guid Identifier { get; set; } = Guid.NewGuid();

        public string? Name { get; set; }

        public Filter Filter { get; set; }

        public Action Action { get; set; }

        public virtual IEnumerable<Rule> GetAllRules()
        {
            yield return this;
        }
    }
}
