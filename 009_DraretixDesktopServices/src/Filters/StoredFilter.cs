/*
 * Pairs filters with a StoreLocation: StoredFilter holds one storage's whole list, while
 * LocatedFilter tags a single filter for a combined patch.
 */
using Draretix.Rules.Filters;

namespace Draretix.Desktop.Services.Filters;

public class StoredFilter
{
    public StoredFilter(StoreLocation storeLocation, IEnumerable<Filter> filters)
    {
        StoreLocation = storeLocation;
        // Materializes the sequence once into a new list; the filter objects themselves are
        // shared, not copied.
        Filters = filters.ToList();
    }

    public StoreLocation StoreLocation { get; }
    public List<Filter> Filters { get; }
}

public class LocatedFilter
{
    public LocatedFilter(Filter filter, StoreLocation storeLocation)
    {
        Filter = filter;
        StoreLocation = storeLocation;
    }

    public Filter Filter { get; }
    public StoreLocation StoreLocation { get; }
}
