/*
 * Wraps a list of quick actions, plus a payload holding one of a filter, a rule action or a
 * hookable application, picked by the constructor used.
 */
using Draretix.Rules;
using Draretix.Rules.Filters;
using Draretix.Desktop.Launcher;
using Action = Draretix.Rules.Action;

namespace Draretix.Desktop.Services.ContextualFilters
{
    public class QuickActionResult
    {
        public QuickActionResult(List<QuickAction> actions)
        {
            // The list is stored as passed, not copied, so later changes to it show through
            // Actions.
            Actions = actions;
        }

        public List<QuickAction> Actions { get; }
    }

    public class QuickActionPayload
    {
        public QuickActionPayload(Filter filter)
        {
            Filter = filter;
        }

        public QuickActionPayload(Action action)
        {
            Action = action;
        }

        public QuickActionPayload(HookableApplication hookableApplication)
        {
            HookableApplication = hookableApplication;
        }

        /// <summary>
        /// Each constructor sets only one of these three properties; the other two stay null.
        /// </summary>
        public Filter? Filter { get; }

        public Action? Action { get; }

        public HookableApplication? HookableApplication { get; }
    }
}
