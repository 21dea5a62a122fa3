/*
 * Keeps one protobuf decoder in step with the configured proto directories. Each settings push is
 * reduced to its directory list, with a null list treated as empty, and a push whose list matches
 * the previous one is ignored. Any other list builds a new decoder under a lock that the
 * CurrentDecoder getter also takes. An empty list or a failed build leaves no decoder.
 */
using System.Reactive.Linq;
using Draretix.Desktop.Services.Models;
using Draretix.Formatters;

namespace Draretix.Desktop.Services;

public class ProtobufDecoderProvider : IDisposable
{
    private readonly IDisposable _subscription;
    private readonly object _lock = new();
    private IProtobufDecoder? _currentDecoder;

    public ProtobufDecoderProvider(DraretixSettingManager settingManager)
    {
        _subscription = settingManager.ProvidedObservable
            .Select(h => h.StartupSetting.ProtoDirectories ?? new List<string>())
            .DistinctUntilChanged(new StringListComparer())
            .Subscribe(OnDirectoriesChanged);
    }

    public IProtobufDecoder? CurrentDecoder
    {
        get
        {
            lock (_lock)
            {
                return _currentDecoder;
            }
        }
    }

    private void OnDirectoriesChanged(List<string> directories)
    {
        lock (_lock)
        {
            // Clearing here drops any earlier decoder, so removing every directory turns decoding
            // off.
            if (directories.Count == 0)
            {
                _currentDecoder = null;
                return;
            }

            try
            {
                _currentDecoder = new ProtobufNetDecoder(directories.ToArray());
            }
            catch
            {
                _currentDecoder = null;
            }
        }
    }

    public void Dispose()
    {
        _subscription.Dispose();
    }

    private class StringListComparer : IEqualityComparer<List<string>>
    {
        public bool Equals(List<string>? x, List<string>? y)
        {
            if (ReferenceEquals(x, y)) return true;
            if (x is null || y is null) return false;

            // The comparison is order-sensitive, so ["a","b"] and ["b","a"] count as a change and
            // trigger a rebuild.
            return x.SequenceEqual(y);
        }

        public int GetHashCode(List<string>? obj)
        {
            var hash = new HashCode();

            foreach (var item in obj!)
            {
                hash.Add(item);
            }

            return hash.ToHashCode();
        }
    }
}
