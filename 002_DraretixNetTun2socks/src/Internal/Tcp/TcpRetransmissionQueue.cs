using System;
using System.Buffers;
using System.Collections.Generic;

namespace Draretix.Net.Tun2socks.Internal.Tcp;

/// <summary>
/// Outgoing segment bookkeeping for the retransmission timer. Each entry pins a
/// pool-rented buffer holding a fully-serialized TCP/IP packet (header + data)
/// so the retransmit tick can hand it back to the writer channel without
/// allocating.
/// </summary>
internal sealed class TcpRetransmissionQueue : IDisposable
{
    private readonly LinkedList<Entry> _entries = new();
    private bool _disposed;

    public bool IsEmpty => _entries.Count == 0;
    public int Count => _entries.Count;

    /// <summary>
    /// Records an outgoing segment. <paramref name="poolRentedPacket"/> must have
    /// been rented from <see cref="ArrayPool{Byte}.Shared"/>; ownership transfers
    /// here and the buffer is returned when the segment is fully ACKed (or when
    /// the queue is disposed).
    /// </summary>
    public void Enqueue(uint startSeq, uint endSeq, byte[] poolRentedPacket, int packetLength, long nowMs)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        _entries.AddLast(new Entry
        {
            StartSeq = startSeq,
            EndSeq = endSeq,
            PacketBuffer = poolRentedPacket,
            PacketLength = packetLength,
            FirstSendTimeMs = nowMs,
            LastSendTimeMs = nowMs,
            Retries = 0
        });
    }

    /// <summary>
    /// Removes all entries that are fully covered by <paramref name="ackUpTo"/> (so
    /// their pool buffers come back to <see cref="ArrayPool{Byte}.Shared"/>). The
    /// last removed entry's <see cref="Entry.FirstSendTimeMs"/> is reported via
    /// <paramref name="ackedSegmentSendTimeMs"/> and whether it was retransmitted via
    /// <paramref name="wasRetransmitted"/>, so the caller can skip RTT estimation
    /// off retransmitted segments (Karn's algorithm).
    /// </summary>
    public bool Acknowledge(uint ackUpTo, out long ackedSegmentSendTimeMs, out bool wasRetransmitted)
    {
        ackedSegmentSendTimeMs = 0;
        wasRetransmitted = false;
        var any = false;

        // Entries are assumed to be in send order, so removal stops at the first segment the ACK
        // does not fully cover.
        while (_entries.First is { } head)
        {
            var entry = head.Value;
            // A partial ACK leaves the whole entry in place; its packet is resent unchanged.
            if (!SequenceArithmetic.Le(entry.EndSeq, ackUpTo))
                break;

            // Overwritten on every removal, so after a cumulative ACK covering several segments
            // these describe the newest one removed.
            ackedSegmentSendTimeMs = entry.FirstSendTimeMs;
            wasRetransmitted = entry.Retries > 0;
            any = true;

            ArrayPool<byte>.Shared.Return(entry.PacketBuffer);
            _entries.RemoveFirst();
        }

        return any;
    }

    /// <summary>
    /// Returns the head entry if its retransmit timeout has elapsed without an
    /// ACK; otherwise null. The entry remains in the queue and may still be ACKed.
    /// </summary>
    public Entry? PeekIfExpired(long nowMs, int rtoMs)
    {
        if (_entries.First is not { } head)
            return null;

        var entry = head.Value;
        // LastSendTimeMs is used, so each retransmission restarts the timeout for that entry.
        if (nowMs - entry.LastSendTimeMs < rtoMs)
            return null;

        // Only the head is ever checked; later entries wait behind it.
        return entry;
    }

    public void MarkRetransmitted(Entry entry, long nowMs)
    {
        // Entry is a class, so this updates the object still held in the queue.
        entry.LastSendTimeMs = nowMs;
        entry.Retries++;
    }

    public void Dispose()
    {
        // Guarding against a second dispose keeps buffers from being returned to the pool twice.
        if (_disposed) return;
        _disposed = true;

        foreach (var entry in _entries)
            ArrayPool<byte>.Shared.Return(entry.PacketBuffer);

        _entries.Clear();
    }

    internal sealed class Entry
    {
        public uint StartSeq;
        public uint EndSeq;
        public byte[] PacketBuffer = Array.Empty<byte>();
        public int PacketLength;
        public long FirstSendTimeMs;
        public long LastSendTimeMs;
        public int Retries;
    }
}
