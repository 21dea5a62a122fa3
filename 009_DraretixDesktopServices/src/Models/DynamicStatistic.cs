using System.Collections.Generic;

namespace Draretix.Desktop.Services.Models
{
    /// <summary>
    /// What the live traffic holds so far: client agents, process names and exchange count per host.
    /// </summary>
    public class DynamicStatistic
    {
        public DynamicStatistic(IEnumerable<Agent> agents, IEnumerable<string> processNames, IDictionary<string, int> hostCounts)
        {
            Agents = agents;
            ProcessNames = processNames;
            HostCounts = hostCounts;
        }

        public IEnumerable<Agent> Agents { get; }

        public IEnumerable<string> ProcessNames { get; }

        public IDictionary<string, int> HostCounts { get; }
    }
}
