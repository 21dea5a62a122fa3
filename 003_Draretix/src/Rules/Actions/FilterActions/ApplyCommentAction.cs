/*
 * Carries a comment text for the exchanges a rule selects, runs at the request-header stage and
 * shows the text in its friendly name.
 */
namespace Draretix.Rules.Actions.FilterActions
{
    /// <summary>
    /// Writes a comment on the exchanges the filter selects.
    /// </summary>
    [ActionMetadata("Add a comment to the exchanges selected by the filter.")]
    public class ApplyCommentAction : Action
    {
        public ApplyCommentAction(string comment)
        {
            Comment = comment;
        }

        public string Comment { get; set; }

        public override FilterScope ActionScope => FilterScope.RequestHeaderReceivedFromClient;

        public override string DefaultDescription => "Apply a comment";

        public override string FriendlyName => $"Comment: {Comment}";
    }
}
