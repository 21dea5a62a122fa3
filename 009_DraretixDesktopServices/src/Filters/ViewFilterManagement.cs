/*
 * Routes filter reads and writes to one of two storages chosen by StoreLocation. Get snapshots
 * both storages, local first, then in-session. AddOrUpdate and Delete act on the first storage
 * whose location matches. Patch splits a combined list by location and hands each storage its
 * share.
 */
using Draretix.Desktop.Services.Filters.Implementations;
using Draretix.Rules.Filters;

namespace Draretix.Desktop.Services.Filters;

public class ViewFilterManagement
{
    private readonly IReadOnlyCollection<IFilterStorage> _storages;

    public ViewFilterManagement(LocalFilterStorage localFileStorage, InSessionFileStorage inSessionFileStorage)
    {
        _storages = new IFilterStorage[]
            {localFileStorage, inSessionFileStorage};
    }

    public IEnumerable<StoredFilter> Get()
    {
        return _storages.Select(storage => new StoredFilter(storage.StoreLocation, storage.Get()))
                        .ToList();
    }

    public void AddOrUpdate(Guid filterId, StoreLocation storeLocation, Filter filter)
    {
        // First throws InvalidOperationException when no storage has the requested location.
        _storages.First(s => s.StoreLocation == storeLocation).AddOrUpdate(filterId, filter);
    }

    public bool Delete(Guid filterId, StoreLocation storeLocation)
    {
        return _storages.First(s => s.StoreLocation == storeLocation).Remove(filterId);
    }

    public bool Patch(IEnumerable<LocatedFilter> filter)
    {
        // Filters tagged with any location other than Computer or OnSession are dropped here.
        var localStorage = filter.Where(f => f.StoreLocation == StoreLocation.Computer)
                                 .Select(s => s.Filter)
                                 .ToList();

        var inSession = filter.Where(f => f.StoreLocation == StoreLocation.OnSession)
                              .Select(s => s.Filter)
                              .ToList();

        foreach (var file in _storages.OfType<LocalFilterStorage>()) {
            file.Patch(localStorage);
        }

        foreach (var ses in _storages.OfType<InSessionFileStorage>()) {
            // Patch replaces the in-session contents outright, so an input with no OnSession
            // filters empties that store.
            ses.Patch(inSession);
        }

        // Returns true whatever the input held.
        return true;
        
    }
}
