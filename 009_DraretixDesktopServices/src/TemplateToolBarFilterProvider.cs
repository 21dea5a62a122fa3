/*
 * Maintains the template toolbar's filter model: a most-recently-used list plus agent,
 * process-name and host filter lists built from a stream of dynamic statistics. The constructor
 * subscribes to that stream and republishes the model each time while keeping the current
 * last-used list. SetNewFilter moves a chosen filter to the front of the last-used list, capped at
 * five, but ignores any filter whose identifier belongs to the ToolBarFilterProvider defaults.
 * Both paths publish a whole new model through the BehaviorSubject, so subscribers always receive
 * the latest complete state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Draretix.Desktop.Services.Models;
using Draretix.Rules.Filters;
using Draretix.Rules.Filters.RequestFilters;

namespace Draretix.Desktop.Services
{
    public class TemplateToolBarFilterProvider :
        ObservableProvider<TemplateToolBarFilterModel>
    {
        /// <summary>
        /// Identifiers of the default toolbar filters, computed once in the constructor;
        /// SetNewFilter checks against it so defaults never enter the last-used list.
        /// </summary>
        private readonly HashSet<Guid> _defaultFilterSet;

        /// <summary>
        /// Seeded with four empty lists, so Subject.Value is never null and SetNewFilter can run
        /// before any statistic arrives.
        /// </summary>
        protected override BehaviorSubject<TemplateToolBarFilterModel> Subject { get; } =
            new(new TemplateToolBarFilterModel(new List<Filter>(), new List<Filter>(),
                new List<Filter>(), new List<VisitedHostFilter>()));

        public TemplateToolBarFilterProvider(
            ToolBarFilterProvider toolBarFilterProvider,
            IObservable<DynamicStatistic> dynamicStatistic)
        {
            _defaultFilterSet = toolBarFilterProvider.GetDefault().Select(t => t.Filter.Identifier).ToHashSet();

            // Each statistic snapshot becomes a tuple of three sorted lists: agents by friendly
            // name, process names alphabetically, and hosts by key, with each host's count
            // (kvp.Value) kept beside an exact-match HostFilter.
            dynamicStatistic.Select(ts => (
                    ts.Agents.OrderBy(a => a.FriendlyName)
                        .Select(s =>
                        {
                            var filter = new AgentFilter(s);
                            return (Filter) filter;
                        }).ToList(),
                    ts.ProcessNames.OrderBy(p => p).Select(p =>
                    {
                        var filter = new ProcessNameFilter(new[] { p })
                        {
                            Description = "Process: " + p
                        };

                        return (Filter) filter;
                    }).ToList(),
                    ts.HostCounts
                        .OrderBy(h => h.Key)
                        .Select(kvp => new VisitedHostFilter(kvp.Key, new HostFilter(kvp.Key, StringSelectorOperation.Exact)
                        {
                            Description = "Host: " + kvp.Key
                        }, kvp.Value)).ToList()
                ))
                .Do(filters =>
                {
                    // Carries over the current LastUsedFilters so a statistics update never clears
                    // the user's recent selections.
                    Subject.OnNext(new TemplateToolBarFilterModel(Subject.Value.LastUsedFilters, filters.Item1,
                        filters.Item2, filters.Item3));
                }).Subscribe();
        }

        public void SetNewFilter(Filter setFilter)
        {
            // do not add default filter
            if (_defaultFilterSet.Contains(setFilter.Identifier))
                return;

            // savedItems is the list held by the current model, so the edits below change that
            // instance in place before the new model wraps it.
            var savedItems = Subject.Value.LastUsedFilters;
            var agentFilters = Subject.Value.AgentFilters;
            var processFilters = Subject.Value.ProcessFilters;
            var hostFilter = Subject.Value.HostFilters;

            // Removing by identifier before inserting moves a re-selected filter to the front
            // instead of duplicating it; for example, [A, B, C] with B set becomes [B, A, C].
            savedItems.RemoveAll(f => f.Identifier == setFilter.Identifier);
            savedItems.Insert(0, setFilter);

            // Trims from the end, so the oldest entries are dropped; a sixth entry after the
            // insert removes the last one.
            while (savedItems.Count > 5)
                savedItems.RemoveAt(savedItems.Count - 1);


            Subject.OnNext(new TemplateToolBarFilterModel(savedItems,
                agentFilters, processFilters, hostFilter));
        }
    }
}
