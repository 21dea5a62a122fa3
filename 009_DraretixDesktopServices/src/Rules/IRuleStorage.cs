/*
 * Asynchronous contract to read the stored rule containers and to write back an updated
 * collection.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Draretix.Desktop.Services.Rules
{
    public interface IRuleStorage
    {
        Task<List<RuleContainer>> ReadRules();
        Task Update(ICollection<RuleContainer> rules);
    }
}
