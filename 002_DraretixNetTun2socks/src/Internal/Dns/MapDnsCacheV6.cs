/*
 * Adds a per-hostname offset to the low 64 bits of an IPv6 range base and keeps hostname and
 * address indexes over one recency list under one lock. A hit in either direction promotes the
 * entry. A miss below capacity takes the next unused offset, and at capacity the least recently
 * used entry is evicted and its address is reused. Ranges whose host part is 64 bits or wider have
 * no wrap point, so their offsets only grow.
 */
using System.Net;
using System.Net.Sockets;
using Draretix.Net.Tun2socks.Internal.Ip;

namespace Draretix.Net.Tun2socks.Internal.Dns;

/// <summary>
/// IPv6 parallel of <see cref="MapDnsCache"/>. The per-hostname fake host id is added to the low 64-bit word of the
/// range base. Capacity counts distinct hostnames.
/// </summary>
internal sealed class MapDnsCacheV6
{
    private readonly ulong _baseHigh;
    private readonly ulong _baseLow;
    private readonly ulong _lowSpan; // 2^host_bits, capped per range
    private readonly int _capacity;
    private readonly object _lock = new();
    private readonly LinkedList<Entry> _lru = new();
    private readonly Dictionary<string, LinkedListNode<Entry>> _byHostname = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<Ipv6Address, LinkedListNode<Entry>> _byIp = new();
    private ulong _nextOffset = 1; // skip the subnet zero (offset 0 within range)

    public MapDnsCacheV6(IPNetwork range, int capacity)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(capacity);

        if (range.BaseAddress.AddressFamily != AddressFamily.InterNetworkV6)
            throw new ArgumentException("Only IPv6 fake-IP ranges are supported.", nameof(range));

        var baseAddress = Ipv6Address.From(range.BaseAddress);
        _baseHigh = baseAddress.High;
        _baseLow = baseAddress.Low;

        // The host-id region occupies the low (128 - prefix) bits.
        var hostBits = 128 - range.PrefixLength;
        // A /120 leaves 8 host bits, so the span is 256, while a /64 or shorter prefix gives zero.
        _lowSpan = hostBits >= 64 ? 0ul : 1ul << hostBits; // 0 means unbounded within 64-bit low word
        // With a bounded span, capacity is capped at span minus 2, which is 254 for a /120; with
        // no bound, the requested capacity stands.
        var maxFromRange = _lowSpan == 0ul ? (ulong)capacity : Math.Max(1ul, _lowSpan - 2);
        _capacity = (int)Math.Min((ulong)(uint)capacity, maxFromRange);
    }

    public int Count
    {
        get
        {
            lock (_lock)
                return _byHostname.Count;
        }
    }

    public Ipv6Address GetOrAllocate(string hostname)
    {
        ArgumentException.ThrowIfNullOrEmpty(hostname);

        lock (_lock)
        {
            if (_byHostname.TryGetValue(hostname, out var existing))
            {
                MoveToMru(existing);
                return existing.Value.Ip;
            }

            Ipv6Address ip;

            if (_byHostname.Count >= _capacity)
            {
                // The evicted tail's address is reused for the new hostname without drawing a
                // fresh offset.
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

    public bool TryGetHostname(Ipv6Address ip, out string? hostname)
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

    private Ipv6Address NextFreeIp()
    {
        // There is no attempt limit: the loop ends only when it reaches an offset that no live
        // entry holds.
        while (true)
        {
            var candidate = new Ipv6Address(_baseHigh, _baseLow + _nextOffset);
            // In a bounded span the offset wraps from span minus 2 back to 1, so 1 follows 254 for
            // a /120; otherwise it just increments.
            _nextOffset = _lowSpan == 0ul
                ? _nextOffset + 1ul
                : _nextOffset + 1ul >= _lowSpan - 1ul ? 1ul : _nextOffset + 1ul;

            if (!_byIp.ContainsKey(candidate))
                return candidate;
        }
    }

    private void MoveToMru(LinkedListNode<Entry> node)
    {
        _lru.Remove(node);
        _lru.AddFirst(node);
    }

    private readonly record struct Entry(string Hostname, Ipv6Address Ip);
}
