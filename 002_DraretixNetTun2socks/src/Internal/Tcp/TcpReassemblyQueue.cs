using System;
using System.Buffers;
using System.Collections.Generic;

namespace Draretix.Net.Tun2socks.Internal.Tcp;

/// <summary>
/// Bounded out-of-order TCP reassembly queue. Out-of-order segments that pass
/// validation are pool-rented and inserted sorted by sequence number; the splice
/// loop drains them as soon as the lower edge of the receive window has caught
/// up. When the queue is full, the segment is dropped and the caller's dup-ACK
/// recovery takes over.
///
/// Queuing a segment with the same sequence number and length as one already
/// stored is a no-op.
/// </summary>
internal sealed class TcpReassemblyQueue : IDisposable
{
    private readonly int _maxSegments;

    private bool _disposed;

    private readonly List<Pending> _pending = new();

    public TcpReassemblyQueue(int maxSegments = 16)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxSegments);
        _maxSegments = maxSegments;
    }

    public int Count => _pending.Count;

    /// <summary>
    /// Inserts a segment into the sorted-by-seq list. Returns false when the
    /// queue is full and the segment is dropped (caller should just log/count
    /// and rely on dup-ACK recovery for retransmission of the missing prefix).
    /// </summary>
    public bool TryInsert(uint seq, ReadOnlySpan<byte> data)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // An empty segment holds no data to reorder, so it is refused rather than stored.
        if (data.IsEmpty)
            return false;

        // The bound is checked before renting, so a full queue never touches the pool.
        if (_pending.Count >= _maxSegments)
            return false;

        // Skip duplicates - same seq and length as one already stored.
        for (var i = 0; i < _pending.Count; i++)
        {
            if (_pending[i].Seq == seq && _pending[i].Length == data.Length)
                return false;
        }

        // The pool may hand back a larger array, so the real length is kept in Pending and used
        // for every later read.
        var buffer = ArrayPool<byte>.Shared.Rent(data.Length);
        data.CopyTo(buffer);

        var index = 0;
        // A linear scan is enough at this size; equal sequence numbers of different lengths go
        // after the ones already stored.
        while (index < _pending.Count && SequenceArithmetic.Lt(_pending[index].Seq, seq))
            index++;

        _pending.Insert(index, new Pending { Seq = seq, Buffer = buffer, Length = data.Length });
        return true;
    }

    /// <summary>
    /// Drains contiguous segments starting at <paramref name="expectedSeq"/>,
    /// writing them into <paramref name="destination"/>. Returns the new
    /// expected sequence number after all drained segments are consumed.
    /// </summary>
    public uint DrainContiguous(uint expectedSeq, TcpReceiveQueue destination)
    {
        while (_pending.Count > 0)
        {
            var first = _pending[0];

            if (first.Seq == expectedSeq)
            {
                // expectedSeq advances only by the bytes Write took; anything that does not fit in
                // the receive queue stays queued for a later drain.
                int written = destination.Write(first.Buffer.AsSpan(0, first.Length));
                // Unsigned addition wraps modulo 2^32, which matches sequence space: 0xFFFFFFF0
                // plus 32 gives 0x10.
                expectedSeq += (uint)written;

                if (written < first.Length)
                {
                    TrimFront(first, written);
                    break;
                }

                ArrayPool<byte>.Shared.Return(first.Buffer);
                _pending.RemoveAt(0);
                continue;
            }

            // Stale segment - already covered by an earlier write (e.g. caller
            // wrote a longer chunk between queue inserts). Drop it, unless its tail
            // extends past expectedSeq, in which case only the covered prefix is dropped.
            if (SequenceArithmetic.Lt(first.Seq, expectedSeq))
            {
                var covered = expectedSeq - first.Seq;
                if (covered < (uint)first.Length)
                {
                    TrimFront(first, (int)covered);
                    continue;
                }

                ArrayPool<byte>.Shared.Return(first.Buffer);
                _pending.RemoveAt(0);
                continue;
            }

            // The head starts above expectedSeq, so a gap remains; later entries are sorted higher
            // and cannot fill it.
            break;
        }

        return expectedSeq;
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;

        foreach (var pending in _pending)
            ArrayPool<byte>.Shared.Return(pending.Buffer);

        _pending.Clear();
    }

    private void TrimFront(Pending head, int count)
    {
        head.Buffer.AsSpan(count, head.Length - count).CopyTo(head.Buffer);
        _pending[0] = new Pending { Seq = head.Seq + (uint)count, Buffer = head.Buffer, Length = head.Length - count };
    }

    private struct Pending
    {
        public uint Seq;
        public byte[] Buffer;
        public int Length;
    }
}
