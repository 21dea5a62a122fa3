/*
 * Keeps session-scoped filters in an in-memory dictionary keyed by Guid and reports its location
 * as OnSession.
 */
using Draretix.Rules.Filters;

namespace Draretix.Desktop.Services.Filters.Implementations;

public class InSessionFileStorage : IFilterStorage
{
    private Dictionary<Guid, Filter> _currentFilters = new();

    public StoreLocation StoreLocation => StoreLocation.OnSession;

    public IEnumerable<Filter> Get()
    {
        // Copies the values into a new list, so later changes to the dictionary don't alter what
        // the caller holds.
        return _currentFilters.Values.ToList();
    }

    public bool Remove(Guid filterId)
    {
        return _currentFilters.Remove(filterId);
    }

    public bool TryGet(Guid filterId, out Filter filter)
    {
        return _currentFilters.TryGetValue(filterId, out filter);
    }

    public void AddOrUpdate(Guid filterId, Filter updatedContent)
    {
        // The indexer inserts a new entry or overwrites an existing one under the same id.
        _currentFilters[filterId] = updatedContent;
    }

    public void Patch(IEnumerable<Filter> filters)
    {
        // Replaces the whole store and re-keys it by each filter's Identifier; DistinctBy keeps
        // the first filter per Identifier so ToDictionary cannot throw on duplicates.
        _currentFilters = filters.DistinctBy(t => t.Identifier)
                                 .ToDictionary(t => t.Identifier, t => t);
    }
}
