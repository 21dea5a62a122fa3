/*
 * Groups the four filter lists of a toolbar template: last used, per agent, per process and per
 * visited host. The constructor keeps the caller's lists by reference, so later changes made
 * through those references show here.
 */
using System.Collections.Generic;
using Draretix.Rules.Filters;

namespace Draretix.Desktop.Services.Models
{
    public class TemplateToolBarFilterModel
    {
        public TemplateToolBarFilterModel(List<Filter> lastUsedFilters, List<Filter> agentFilters,
            List<Filter> processFilters, List<VisitedHostFilter> hostFilters)
        {
            LastUsedFilters = lastUsedFilters;
            AgentFilters = agentFilters;
            ProcessFilters = processFilters;
            HostFilters = hostFilters;
        }

        public List<Filter> LastUsedFilters { get; }

        public List<Filter> AgentFilters { get; }

        public List<Filter> ProcessFilters { get; }

        public List<VisitedHostFilter> HostFilters { get; }
    }
}
