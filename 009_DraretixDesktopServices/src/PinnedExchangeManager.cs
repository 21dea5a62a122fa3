using System.Text.Json;
using Draretix.Misc;

namespace Draretix.Desktop.Services;

/// <summary>
/// Persists the set of pinned exchange IDs per working directory.
/// Storage file: %appdata%/Draretix Desktop/.config/settings-pinned-exchanges.json
/// </summary>
public class PinnedExchangeManager : IDisposable
{
    /// <summary>
    /// Every read and write goes through this named guard so several app processes can share one
    /// file.
    /// </summary>
    private readonly CrossProcessFileGuard _guard = new("PinnedExchanges");
    private readonly string _fullPath;

    // key = working directory path, value = set of pinned exchange IDs
    private Dictionary<string, HashSet<int>> _pinnedExchanges;

    public PinnedExchangeManager()
    {
        var appDirectory = Environment.ExpandEnvironmentVariables(PathConfig.RootDirectory);
        Directory.CreateDirectory(appDirectory);

        _fullPath = Path.Combine(appDirectory, "settings-pinned-exchanges.json");
        // On corruption or first run, start from scratch.
        _pinnedExchanges = LoadFromDisk() ?? new Dictionary<string, HashSet<int>>();
    }

    public bool IsPinned(string workingDirectory, int exchangeId)
    {
        return _guard.Execute(() =>
            _pinnedExchanges.TryGetValue(workingDirectory, out var ids) && ids.Contains(exchangeId));
    }

    public HashSet<int> GetPinnedIds(string workingDirectory)
    {
        // Returns a copy, so callers can't mutate the stored set outside the guard.
        return _guard.Execute(() =>
            _pinnedExchanges.TryGetValue(workingDirectory, out var ids)
                ? new HashSet<int>(ids)
                : new HashSet<int>());
    }

    public void Pin(string workingDirectory, IEnumerable<int> exchangeIds)
    {
        MutateAndSave(workingDirectory, set =>
        {
            foreach (var id in exchangeIds)
                set.Add(id);
        });
    }

    public void Unpin(string workingDirectory, IEnumerable<int> exchangeIds)
    {
        MutateAndSave(workingDirectory, set =>
        {
            foreach (var id in exchangeIds)
                set.Remove(id);
        });
    }

    public void ClearAll(string workingDirectory)
    {
        // Leaves an empty set, which MutateAndSave then removes.
        MutateAndSave(workingDirectory, set => set.Clear());
    }

    /// <summary>
    /// Reloads from disk, applies the mutation, saves if changed — all under cross-process lock.
    /// </summary>
    private void MutateAndSave(string workingDirectory, Action<HashSet<int>> mutate)
    {
        _guard.Execute(() =>
        {
            // Reload from disk to pick up changes from other processes; when the file cannot be
            // read, the pins in memory are kept, so the save below does not erase other directories.
            _pinnedExchanges = LoadFromDisk() ?? _pinnedExchanges;

            // Missing directories get a set so Pin can add to it; Unpin and ClearAll on an unknown
            // directory just save unchanged data.
            if (!_pinnedExchanges.TryGetValue(workingDirectory, out var set))
            {
                set = new HashSet<int>();
                _pinnedExchanges[workingDirectory] = set;
            }

            mutate(set);

            // Empty sets are dropped so the file holds no directories without pins.
            if (set.Count == 0)
                _pinnedExchanges.Remove(workingDirectory);

            // The file is always rewritten, even when the mutation changed nothing.
            SaveToDisk();
        });
    }

    /// <summary>
    /// Null when the file cannot be read or parsed; an absent file gives an empty map.
    /// </summary>
    private Dictionary<string, HashSet<int>>? LoadFromDisk()
    {
        try
        {
            if (File.Exists(_fullPath))
            {
                var content = File.ReadAllText(_fullPath);
                // A file containing JSON null yields an empty map, not null.
                return JsonSerializer.Deserialize<Dictionary<string, HashSet<int>>>(content)
                       ?? new Dictionary<string, HashSet<int>>();
            }
        }
        catch
        {
            return null;
        }

        return new Dictionary<string, HashSet<int>>();
    }

    private void SaveToDisk()
    {
        var json = JsonSerializer.Serialize(_pinnedExchanges, new JsonSerializerOptions
        {
            WriteIndented = true
        });

        // Callers hold the guard, so no other process writes between the reload and this write.
        File.WriteAllText(_fullPath, json);
    }

    public void Dispose()
    {
        _guard.Dispose();
    }
}
