using System;
using System.Buffers;
using System.Threading;
using System.Threading.Tasks;

namespace Draretix.Net.Tun2socks.Internal.Tcp;

/// <summary>
/// Bounded byte stream used to bridge TCP segments received from a client into
/// the SOCKS5 splice loop. Writes only take as much as fits into the remaining
/// capacity; a pending reader is completed as soon as data arrives.
/// </summary>
internal sealed class TcpReceiveQueue : IDisposable
{
    private readonly byte[] _buffer;
    private readonly int _capacity;

    private int _head;
    private int _tail;
    private int _count;
    private bool _completed;
    private bool _disposed;

    private TaskCompletionSource<int>? _pendingReader;
    private Memory<byte> _pendingDestination;
    private CancellationTokenRegistration _pendingRegistration;

    public TcpReceiveQueue(int capacity)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(capacity);
        // The rented array can be longer than capacity; every index wraps by _capacity, so the
        // extra tail is never used.
        _buffer = ArrayPool<byte>.Shared.Rent(capacity);
        _capacity = capacity;
    }

    /// <summary>Number of bytes currently buffered in this queue.</summary>
    public int AvailableData
    {
        get
        {
            // The buffer array doubles as the lock object for all queue state, including the
            // cancellation callback.
            lock (_buffer)
            {
                return _count;
            }
        }
    }

    /// <summary>Free space remaining for new writes (capacity minus buffered).</summary>
    public int AvailableSpace
    {
        get
        {
            lock (_buffer)
            {
                return _capacity - _count;
            }
        }
    }

    /// <summary>
    /// Copies as much of <paramref name="data"/> as fits and signals a pending
    /// reader. Returns the number of bytes actually buffered (0 if completed).
    /// Callers should respect <see cref="AvailableSpace"/> when slicing data
    /// to avoid silent drops past the receive-window cap.
    /// </summary>
    public int Write(ReadOnlySpan<byte> data)
    {
        TaskCompletionSource<int>? source = null;
        var pendingBytes = 0;
        int canTake;

        lock (_buffer)
        {
            if (_completed)
                return 0;

            canTake = Math.Min(_capacity - _count, data.Length);

            // _tail and _head move around the ring modulo _capacity: with capacity 8, _tail 6 and
            // 4 bytes to write, bytes land at 6, 7, 0, 1.
            for (var i = 0; i < canTake; i++)
            {
                _buffer[_tail] = data[i];
                _tail = (_tail + 1) % _capacity;
            }

            _count += canTake;

            // A waiting reader is only possible while the queue was empty, so new data is copied
            // straight into its buffer under the lock.
            var pending = _pendingReader;
            if (pending is not null && _count > 0)
            {
                pendingBytes = ReadInto(_pendingDestination.Span);
                source = pending;
                _pendingReader = null;
                // Unregister, not Dispose: Dispose waits for a callback already running, which waits
                // for this lock. Such a callback finds its source gone and leaves it alone.
                _pendingRegistration.Unregister();
                _pendingDestination = default;
            }
        }

        // The result is set outside the lock; with RunContinuationsAsynchronously the reader's
        // continuation does not run on this thread while the lock is held.
        source?.TrySetResult(pendingBytes);
        return canTake;
    }

    /// <summary>
    /// Marks the queue as finished. Pending reader (if any) receives 0 = EOF;
    /// future reads after draining the buffer also return 0.
    /// </summary>
    public void Complete()
    {
        TaskCompletionSource<int>? source;
        lock (_buffer)
        {
            if (_completed)
                return;

            _completed = true;
            source = _pendingReader;
            _pendingReader = null;
            _pendingRegistration.Unregister();
            _pendingDestination = default;
        }

        // Zero tells the waiting reader the stream has ended.
        source?.TrySetResult(0);
    }

    /// <summary>
    /// Asynchronously reads up to <see cref="Memory{T}.Length"/> bytes. Returns 0
    /// when the queue is completed AND empty - caller treats that as EOF.
    /// </summary>
    public ValueTask<int> ReadAsync(Memory<byte> destination, CancellationToken cancellationToken = default)
    {
        if (destination.Length == 0)
            return new ValueTask<int>(0);

        if (cancellationToken.IsCancellationRequested)
            return ValueTask.FromCanceled<int>(cancellationToken);

        TaskCompletionSource<int>? pending;

        lock (_buffer)
        {
            // Buffered data is returned before the completed check, so bytes written before
            // Complete are still delivered.
            if (_count > 0)
                return new ValueTask<int>(ReadInto(destination.Span));

            if (_completed)
                return new ValueTask<int>(0);

            // Only one pending reader slot exists; a second waiter would overwrite the first.
            if (_pendingReader is not null)
                throw new InvalidOperationException("Concurrent reads are not allowed.");

            pending = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pendingReader = pending;
            _pendingDestination = destination;

            // The callback can fire immediately if the token is cancelled now; the identity check
            // makes sure it only clears the reader it was registered for.
            _pendingRegistration = cancellationToken.Register(static state =>
            {
                var (queue, source) = ((TcpReceiveQueue, TaskCompletionSource<int>))state!;
                lock (queue._buffer)
                {
                    if (queue._pendingReader != source)
                        return;
                    queue._pendingReader = null;
                    queue._pendingDestination = default;
                }
                source.TrySetCanceled();
            }, (this, pending));
        }

        return new ValueTask<int>(pending.Task);
    }

    public void Dispose()
    {
        // The buffer goes back to the pool once only, however often Dispose is called.
        lock (_buffer)
        {
            if (_disposed)
                return;
            _disposed = true;
        }

        // Completing first releases any waiting reader before the buffer goes back to the pool.
        Complete();
        ArrayPool<byte>.Shared.Return(_buffer);
    }

    private int ReadInto(Span<byte> destination)
    {
        var toRead = Math.Min(destination.Length, _count);

        for (var i = 0; i < toRead; i++)
        {
            destination[i] = _buffer[_head];
            _head = (_head + 1) % _capacity;
        }

        _count -= toRead;
        return toRead;
    }
}
