using System.Net;
using System.Net.Sockets;
using Draretix.Net.Tun2socks.Internal.Ip;

namespace Draretix.Net.Tun2socks.Internal.Dns;

/// <summary>
/// Thread-safe fake-IP allocator. Maps hostnames to IPs within the configured range for TUN-side redirection.
/// Allocation is sequential from the base up to a configurable cap; once the cap is reached the LRU entry is evicted
/// and its IP is recycled.
/// </summary>
internal sealed class MapDnsCache
{
    private readonly uint _baseValue;
    private readonly uint _rangeSize;
    private readonly int _capacity;
    private readonly object _lock = new();
    private readonly LinkedList<Entry> _lru = new();
    /// <summary>
    /// Keys compare case-insensitively, so "Example.com" and "example.com" share one address.
    /// </summary>
    private readonly Dictionary<string, LinkedListNode<Entry>> _byHostname = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<Ipv4Address, LinkedListNode<Entry>> _byIp = new();
    private uint _nextOffset = 1; // skip network address (offset 0)

    public MapDnsCache(IPNetwork range, int capacity)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(capacity);

        if (range.BaseAddress.AddressFamily != AddressFamily.InterNetwork)
            throw new ArgumentException("Only IPv4 fake-IP ranges are supported.", nameof(range));

        _baseValue = Ipv4Address.From(range.BaseAddress).Value;
        _rangeSize = range.PrefixLength == 32 ? 1u : 1u << (32 - range.PrefixLength);
        // Capacity never exceeds the usable addresses: for a /24, a range size of 256 leaves 254,
        // so a requested capacity of 1000 becomes 254.
        _capacity = (int)Math.Min((uint)capacity, Math.Max(1u, _rangeSize - 2)); // reserve network + broadcast
    }

    public int Count
    {
        get
        {
            lock (_lock)
                return _byHostname.Count;
        }
    }

    /// <summary>
    /// Returns the fake IP for <paramref name="hostname"/>, allocating a new one on miss.
    /// </summary>
    public Ipv4Address GetOrAllocate(string hostname)
    {
        ArgumentException.ThrowIfNullOrEmpty(hostname);

        lock (_lock)
        {
            if (_byHostname.TryGetValue(hostname, out var existing))
            {
                MoveToMru(existing);
                return existing.Value.Ip;
            }

            Ipv4Address ip;

            // At capacity the evicted tail's address goes straight to the new hostname, so a later
            // TryGetHostname on that address returns the new name.
            if (_byHostname.Count >= _capacity)
            {
                // Evict the LRU tail
                var tail = _lru.Last!;
                _lru.RemoveLast();
                _byHostname.Remove(tail.Value.Hostname);
                _byIp.Remove(tail.Value.Ip);
                ip = tail.Value.Ip;
            }
            else
            {
                ip = NextFreeIp();
            }

            var node = new LinkedListNode<Entry>(new Entry(hostname, ip));
            _lru.AddFirst(node);
            _byHostname[hostname] = node;
            _byIp[ip] = node;

            return ip;
        }
    }

    /// <summary>
    /// If <paramref name="ip"/> was recently issued, returns the original hostname and promotes the entry to MRU.
    /// </summary>
    public bool TryGetHostname(Ipv4Address ip, out string? hostname)
    {
        lock (_lock)
        {
            if (_byIp.TryGetValue(ip, out var node))
            {
                hostname = node.Value.Hostname;
                MoveToMru(node);
                return true;
            }

            hostname = null;
            return false;
        }
    }

    private Ipv4Address NextFreeIp()
    {
        // At most one full pass is made over the range, and the call throws if every offset is
        // taken.
        for (var attempt = 0u; attempt < _rangeSize; attempt++)
        {
            var candidate = new Ipv4Address(_baseValue + _nextOffset);
            // Offsets run from 1 up to range size minus 2 and then wrap: for a /24, 1 follows 254,
            // so offsets 0 and 255 are never issued.
            _nextOffset = _nextOffset + 1 >= _rangeSize - 1 ? 1u : _nextOffset + 1;
            if (!_byIp.ContainsKey(candidate))
                return candidate;
        }

        throw new InvalidOperationException("Fake-IP range exhausted.");
    }

    private void MoveToMru(LinkedListNode<Entry> node)
    {
        _lru.Remove(node);
        _lru.AddFirst(node);
    }

    private readonly record struct Entry(string Hostname, Ipv4Address Ip);
}
