/*
 * Keeps the saved filters in a dictionary keyed by identifier, loaded once at construction and
 * rewritten in full to the JSON file after each change; reads use only the dictionary. File access
 * goes through a cross-process guard named Filters, and a missing file or one that is not valid
 * JSON starts an empty set.
 */
using System.Text.Json;
using Draretix.Rules.Filters;

namespace Draretix.Desktop.Services.Filters.Implementations;

/// <summary>
/// Filters saved on this computer: filters.json under PathConfig.RootDirectory, rewritten on each
/// change.
/// </summary>
public class LocalFilterStorage : IFilterStorage
{
    private readonly CrossProcessFileGuard _guard = new("Filters");
    private readonly string _filePath;
    private Dictionary<Guid, Filter> _currentFilters;

    public LocalFilterStorage()
        : this(Path.Combine(Environment.ExpandEnvironmentVariables(PathConfig.RootDirectory), "filters.json"))
    {
    }

    public LocalFilterStorage(string filePath)
    {
        _filePath = filePath;
        _currentFilters = _guard.Execute(() =>
        {
            try {
                return File.Exists(_filePath)
                    ? JsonSerializer.Deserialize<List<Filter>>(File.ReadAllText(_filePath))!
                        .DistinctBy(f => f.Identifier).ToDictionary(f => f.Identifier)
                    : new Dictionary<Guid, Filter>();
            }
            catch (JsonException) {
                return new Dictionary<Guid, Filter>();
            }
        });
    }

    public StoreLocation StoreLocation => StoreLocation.Computer;

    public IEnumerable<Filter> Get()
    {
        return _currentFilters.Values.ToList();
    }

    public bool Remove(Guid filterId)
    {
        var removed = _currentFilters.Remove(filterId);

        // The file is rewritten only when an entry was actually removed.
        if (removed)
            Save();

        return removed;
    }

    public bool TryGet(Guid filterId, out Filter filter)
    {
        return _currentFilters.TryGetValue(filterId, out filter!);
    }

    public void AddOrUpdate(Guid filterId, Filter updatedContent)
    {
        // The key is the given filterId, not updatedContent.Identifier.
        _currentFilters[filterId] = updatedContent;
        Save();
    }

    public void Patch(IEnumerable<Filter> filters)
    {
        // Replaces the whole set, like the session storage; the first of repeated identifiers wins.
        _currentFilters = filters.DistinctBy(t => t.Identifier).ToDictionary(t => t.Identifier, t => t);
        Save();
    }

    private void Save()
    {
        // The values are copied to a list before entering the guard, so serialization works on a
        // snapshot.
        var filters = _currentFilters.Values.ToList();

        _guard.Execute(() =>
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            File.WriteAllText(_filePath, JsonSerializer.Serialize(filters));
        });
    }
}
