using System.Text.Json.Serialization;
using Draretix.Rules.Actions;
using Draretix.Rules.Actions.FilterActions;
using Draretix.Rules.Filters;

namespace Draretix.Rules
{
    /// <summary>
    /// What a rule does to the exchanges its filter selects. Serialized polymorphically, the
    /// concrete type named by "typeKind".
    /// </summary>
    [JsonPolymorphic(TypeDiscriminatorPropertyName = "typeKind")]
    [JsonDerivedType(typeof(MockedResponseAction), nameof(MockedResponseAction))]
    [JsonDerivedType(typeof(AddRequestHeaderAction), nameof(AddRequestHeaderAction))]
    [JsonDerivedType(typeof(UpdateRequestHeaderAction), nameof(UpdateRequestHeaderAction))]
    [JsonDerivedType(typeof(DeleteRequestHeaderAction), nameof(DeleteRequestHeaderAction))]
    [JsonDerivedType(typeof(AddResponseHeaderAction), nameof(AddResponseHeaderAction))]
    [JsonDerivedType(typeof(UpdateResponseHeaderAction), nameof(UpdateResponseHeaderAction))]
    [JsonDerivedType(typeof(DeleteResponseHeaderAction), nameof(DeleteResponseHeaderAction))]
    [JsonDerivedType(typeof(SetResponseBodyAction), nameof(SetResponseBodyAction))]
    [JsonDerivedType(typeof(DelayAction), nameof(DelayAction))]
    [JsonDerivedType(typeof(ThrottleAction), nameof(ThrottleAction))]
    [JsonDerivedType(typeof(RedirectAction), nameof(RedirectAction))]
    [JsonDerivedType(typeof(BreakPointAction), nameof(BreakPointAction))]
    [JsonDerivedType(typeof(SetUserAgentAction), nameof(SetUserAgentAction))]
    [JsonDerivedType(typeof(ImpersonateAction), nameof(ImpersonateAction))]
    [JsonDerivedType(typeof(ApplyCommentAction), nameof(ApplyCommentAction))]
    public abstract class Action
    {
        /// <summary>
        /// The pipeline stage at which the action runs.
        /// </summary>
        [JsonIgnore]
        public abstract FilterScope ActionScope { get; }

        /// <summary>
        /// What the action type does.
        /// </summary>
        [JsonIgnore]
        public abstract string DefaultDescription { get; }

        /// <summary>
        /// What this action does with its settings.
        /// </summary>
        [JsonIgnore]
        public virtual string FriendlyName => DefaultDescription;

        public virtual IEnumerable<ActionExample> GetExamples()
        {
            yield break;
        }

        /// <summary>
        /// Warnings about running this action with <paramref name="filter"/> under
        /// <paramref name="setting"/>.
        /// </summary>
        public virtual IEnumerable<string> Validate(DraretixSetting setting, Filter filter)
        {
            if (filter.FilterScope == FilterScope.OutOfScope)
                yield return $"the filter «{filter.FriendlyName}» is only known on a completed exchange: the rule never applies";
            else if (filter.FilterScope != FilterScope.CopySibling && filter.FilterScope > ActionScope)
                yield return $"the filter «{filter.FriendlyName}» is only known at {filter.FilterScope}, " +
                             $"after this action runs ({ActionScope}): the rule never applies";
        }
    }

    public record ActionExample(string Description, Action Action);
}
