/*
 * Contract for a filter store at one StoreLocation: list filters, look up, add or update and
 * remove by id, and apply a batch through Patch.
 */
using System;
using System.Collections.Generic;
using Draretix.Rules.Filters;

namespace Draretix.Desktop.Services.Filters;

public interface IFilterStorage
{
    StoreLocation StoreLocation { get; }
    
    IEnumerable<Filter> Get();

    bool Remove(Guid filterId);

    bool TryGet(Guid filterId, out Filter filter);

    void AddOrUpdate(Guid filterId, Filter updatedContent);

    void Patch(IEnumerable<Filter> filters);
}
