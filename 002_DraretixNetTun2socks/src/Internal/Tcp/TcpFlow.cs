using System.Buffers;
using static Draretix.Net.Tun2socks.Internal.Tcp.SequenceArithmetic;

namespace Draretix.Net.Tun2socks.Internal.Tcp;

/// <summary>
/// One passive-open TCP connection (RFC 9293) between an app behind the tunnel and the stack: the
/// state machine <see cref="TcpEndpoint"/> drives with segments and ticks, plus the byte-stream side the
/// session layer uses (<see cref="ReadAsync"/>, <see cref="SendAsync"/>, <see cref="Shutdown"/>,
/// <see cref="Abort"/>).
/// </summary>
/// <remarks>
/// All state is guarded by a per-flow lock. The endpoint calls in under its own lock (engine, then flow);
/// the session calls in from other threads and takes only the flow lock. Waiters are completed after the
/// flow lock is released. Packets go out through the <see cref="TcpEgressCallback"/> under the flow lock.
/// App-side calls stamp time with <see cref="Environment.TickCount64"/>, the clock the engine drives with.
/// No window scale, timestamps or SACK are sent; the peer's window is taken unscaled.
/// </remarks>
internal sealed class TcpFlow : IDisposable
{
    /// <summary>Bytes the app side may have queued, unsent plus unacknowledged, before SendAsync waits.</summary>
    private const int SendBufferSize = 65_536;

    private readonly object _lock = new();
    private readonly TcpFlowOptions _options;
    private readonly TcpEgressCallback _egress;
    private readonly TcpReceiveQueue _recvQueue;
    private readonly TcpReassemblyQueue _reassembly;
    private readonly TcpRetransmissionQueue _retx;
    private readonly RttEstimator _rtt;
    private readonly TaskCompletionSource<bool> _established = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource _closed = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private volatile TcpFlowState _state;
    private bool _disposed;

    // Send sequence space: SND.UNA, SND.NXT, SND.WND with the WL1/WL2 update guard.
    private readonly uint _iss;
    private uint _sndUna;
    private uint _sndNxt;
    private uint _sndWnd;
    private uint _sndWl1;
    private uint _sndWl2;
    private readonly int _mss;

    // Receive sequence space.
    private uint _rcvNxt;
    private int _lastAdvertisedWindow;

    // Bytes accepted from the app and not yet segmented: _sendBuffer[_unsentStart.._unsentStart+_unsentCount].
    private byte[] _sendBuffer;
    private int _unsentStart;
    private int _unsentCount;
    private TaskCompletionSource? _sendWaiter;

    private bool _finRequested;
    private bool _finSent;
    private long _timeWaitStartMs;
    private long _persistNextMs;
    private int _persistBackoffMs;

    private List<Action>? _deferred;

    private TcpFlow(TcpFlowKey key, TcpFlowOptions options, TcpEgressCallback egress, uint irs, ushort peerMss, ushort peerWindow)
    {
        Key = key;
        _options = options;
        _egress = egress;
        _recvQueue = new TcpReceiveQueue(options.ReceiveBufferSize);
        _reassembly = new TcpReassemblyQueue(options.MaxReassemblySegments);
        _retx = new TcpRetransmissionQueue();
        _rtt = new RttEstimator(options.InitialRtoMs, options.MinRtoMs, options.MaxRtoMs);
        _sendBuffer = ArrayPool<byte>.Shared.Rent(SendBufferSize);

        _iss = options.InitialSequenceNumber;
        _sndUna = _iss;
        _sndNxt = _iss;
        _sndWnd = peerWindow;
        _sndWl1 = irs;
        _sndWl2 = _iss;
        _mss = Math.Max(1, Math.Min((int)peerMss, options.LocalMss));
        _rcvNxt = irs + 1;
    }

    /// <summary>The flow's tuple: Local = the app (packet source), Remote = the destination it dialled.</summary>
    public TcpFlowKey Key { get; }

    public TcpFlowState State => _state;

    /// <summary>True once the flow ended by a reset (peer RST, <see cref="Abort"/>, retransmission give-up).</summary>
    public bool WasReset { get; private set; }

    /// <summary>Completes with true when the handshake completes, or false when the flow closes first.</summary>
    public Task<bool> Established => _established.Task;

    /// <summary>Completes when the flow reaches <see cref="TcpFlowState.Closed"/> or is disposed.</summary>
    public Task Closed => _closed.Task;

    /// <summary>
    /// Materializes a flow in SYN-RECEIVED from the peer's SYN and sends the SYN-ACK (with our MSS),
    /// which is queued for retransmission like data.
    /// </summary>
    public static TcpFlow AcceptFromSyn(TcpFlowKey key, ReadOnlySpan<byte> synSegment, TcpFlowOptions options, TcpEgressCallback egress, long nowMs)
    {
        var fallbackMss = key.Version == Ip.IpVersion.V4 ? TcpOptions.DefaultMssV4 : TcpOptions.DefaultMssV6;
        var peerMss = TcpOptions.GetMss(TcpHeader.Options(synSegment), fallbackMss);
        var flow = new TcpFlow(key, options, egress, TcpHeader.SequenceNumber(synSegment), peerMss, TcpHeader.Window(synSegment));

        lock (flow._lock)
        {
            flow._state = TcpFlowState.SynReceived;
            Span<byte> mss = stackalloc byte[4];
            TcpOptions.WriteMss(mss, options.LocalMss);
            flow.SendSequenced(TcpFlags.Syn | TcpFlags.Ack, mss, default, 1, nowMs);
        }

        return flow;
    }

    /// <summary>Processes one segment (TCP header and payload) for this flow's key.</summary>
    public void OnSegment(ReadOnlySpan<byte> tcpSegment, long nowMs)
    {
        List<Action>? deferred;
        lock (_lock)
        {
            if (!_disposed && _state != TcpFlowState.Closed)
                Process(tcpSegment, nowMs);
            deferred = TakeDeferred();
        }

        RunDeferred(deferred);
    }

    /// <summary>Retransmission timer, zero-window probes and TIME-WAIT expiry.</summary>
    public void OnTick(long nowMs)
    {
        List<Action>? deferred;
        lock (_lock)
        {
            if (!_disposed)
                Tick(nowMs);
            deferred = TakeDeferred();
        }

        RunDeferred(deferred);
    }

    /// <summary>
    /// Reads bytes the app sent. 0 means end of stream: the peer's FIN, or the flow was reset, closed or
    /// disposed (see <see cref="WasReset"/>). One reader at a time.
    /// </summary>
    public async ValueTask<int> ReadAsync(Memory<byte> destination, CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            if (_disposed)
                return 0;
        }

        var read = await _recvQueue.ReadAsync(destination, cancellationToken).ConfigureAwait(false);
        if (read > 0)
        {
            lock (_lock)
            {
                // Reading freed receive space: tell the peer once the window opened by a segment's worth.
                if (!_disposed && _state is TcpFlowState.Established or TcpFlowState.FinWait1 or TcpFlowState.FinWait2)
                {
                    var window = ReceiveWindow();
                    if (window - _lastAdvertisedWindow >= Math.Min(_mss, _options.ReceiveBufferSize / 2))
                        SendControl(TcpFlags.Ack, _sndNxt);
                }
            }
        }

        return read;
    }

    /// <summary>
    /// Queues bytes for the app. Completes once every byte is in the send buffer (at most 64 KiB unsent
    /// plus unacknowledged); segments go out at once within the peer's window. Allowed before the
    /// handshake completes. Throws <see cref="IOException"/> once the flow is reset, closed or shut down.
    /// One sender at a time.
    /// </summary>
    public async ValueTask SendAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken = default)
    {
        while (true)
        {
            Task wait;
            List<Action>? deferred;
            lock (_lock)
            {
                if (_disposed || _finRequested || _state is not (TcpFlowState.SynReceived or TcpFlowState.Established or TcpFlowState.CloseWait))
                    throw new IOException(WasReset ? "The connection was reset." : "The connection is closed for sending.");

                var room = SendBufferSize - _unsentCount - (int)(_sndNxt - _sndUna);
                if (room > 0 && !data.IsEmpty)
                {
                    var take = Math.Min(room, data.Length);
                    AppendUnsent(data.Span[..take]);
                    data = data[take..];
                    Output(Environment.TickCount64);
                }

                if (data.IsEmpty)
                {
                    deferred = TakeDeferred();
                    wait = Task.CompletedTask;
                }
                else
                {
                    _sendWaiter ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    wait = _sendWaiter.Task;
                    deferred = TakeDeferred();
                }
            }

            RunDeferred(deferred);
            if (data.IsEmpty)
                return;

            await wait.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>Half-closes the app's receive direction: a FIN follows the queued data. Idempotent.</summary>
    public void Shutdown()
    {
        List<Action>? deferred;
        lock (_lock)
        {
            if (!_disposed && !_finRequested && _state != TcpFlowState.Closed)
            {
                _finRequested = true;
                Output(Environment.TickCount64);
            }

            deferred = TakeDeferred();
        }

        RunDeferred(deferred);
    }

    /// <summary>Resets the connection now (RST to the app) and closes the flow. Idempotent.</summary>
    public void Abort()
    {
        List<Action>? deferred;
        lock (_lock)
        {
            if (!_disposed && _state != TcpFlowState.Closed)
            {
                if (_state != TcpFlowState.TimeWait)
                    SendControl(TcpFlags.Rst | TcpFlags.Ack, _sndNxt);
                EnterClosed(reset: true);
            }

            deferred = TakeDeferred();
        }

        RunDeferred(deferred);
    }

    /// <summary>Releases the queues. A pending read returns 0; a pending send throws.</summary>
    public void Dispose()
    {
        List<Action>? deferred;
        lock (_lock)
        {
            if (_disposed)
                return;

            if (_state != TcpFlowState.Closed)
                EnterClosed(reset: false);
            _disposed = true;
            _recvQueue.Dispose();
            _reassembly.Dispose();
            _retx.Dispose();
            ArrayPool<byte>.Shared.Return(_sendBuffer);
            _sendBuffer = [];
            _unsentCount = 0;
            deferred = TakeDeferred();
        }

        RunDeferred(deferred);
    }

    public override string ToString() => $"{Key} {_state}";

    private void Process(ReadOnlySpan<byte> segment, long nowMs)
    {
        var flags = TcpHeader.Flags(segment);
        var seq = TcpHeader.SequenceNumber(segment);
        var ack = TcpHeader.AcknowledgmentNumber(segment);
        var payload = segment[TcpHeader.DataOffset(segment)..];
        var segLen = (uint)payload.Length + ((flags & TcpFlags.Syn) != 0 ? 1u : 0u) + ((flags & TcpFlags.Fin) != 0 ? 1u : 0u);

        // A retransmitted SYN of the handshake in progress: the SYN-ACK was lost, send it again.
        if (_state == TcpFlowState.SynReceived && (flags & (TcpFlags.Syn | TcpFlags.Ack | TcpFlags.Rst)) == TcpFlags.Syn && seq == _rcvNxt - 1)
        {
            var head = _retx.PeekIfExpired(long.MaxValue, 0);
            if (head is not null)
                _egress(head.PacketBuffer.AsSpan(0, head.PacketLength));
            return;
        }

        var window = (uint)ReceiveWindow();
        var acceptable = segLen == 0
            ? window == 0 ? seq == _rcvNxt : Le(_rcvNxt, seq) && Lt(seq, _rcvNxt + window)
            : window != 0 && ((Le(_rcvNxt, seq) && Lt(seq, _rcvNxt + window))
                              || (Le(_rcvNxt, seq + segLen - 1) && Lt(seq + segLen - 1, _rcvNxt + window)));

        if ((flags & TcpFlags.Rst) != 0)
        {
            // RFC 5961 section 3: only an exact RST resets; one elsewhere in the window gets a challenge ACK.
            if (seq == _rcvNxt)
                EnterClosed(reset: true);
            else if (acceptable)
                SendControl(TcpFlags.Ack, _sndNxt);
            return;
        }

        // With our window closed, a segment at RCV.NXT still has its ACK taken (RFC 9293 section
        // 3.10.7.4); its data and FIN are dropped and the reply ACK repeats the zero window.
        var zeroWindowProbe = false;
        if (!acceptable && window == 0 && seq == _rcvNxt && (flags & TcpFlags.Syn) == 0)
        {
            acceptable = true;
            zeroWindowProbe = true;
            payload = default;
            flags &= ~TcpFlags.Fin;
        }

        if (!acceptable)
        {
            SendControl(TcpFlags.Ack, _sndNxt);
            return;
        }

        if ((flags & TcpFlags.Syn) != 0)
        {
            // RFC 5961 section 4: a SYN on a synchronized connection gets a challenge ACK.
            SendControl(TcpFlags.Ack, _sndNxt);
            return;
        }

        if ((flags & TcpFlags.Ack) == 0)
            return;

        if (_state == TcpFlowState.SynReceived)
        {
            if (!(Lt(_sndUna, ack) && Le(ack, _sndNxt)))
            {
                SendControl(TcpFlags.Rst, ack);
                return;
            }

            _state = TcpFlowState.Established;
            _sndWnd = TcpHeader.Window(segment);
            _sndWl1 = seq;
            _sndWl2 = ack;
            Defer(() => _established.TrySetResult(true));
        }

        if (Gt(ack, _sndNxt))
        {
            SendControl(TcpFlags.Ack, _sndNxt);
            return;
        }

        if (Lt(_sndUna, ack))
        {
            _sndUna = ack;
            if (_retx.Acknowledge(ack, out var sentMs, out var retransmitted) && !retransmitted)
                _rtt.Sample((int)(nowMs - sentMs));
            _persistBackoffMs = 0;
            WakeSender();
        }

        if (Le(_sndUna, ack) && (Lt(_sndWl1, seq) || (_sndWl1 == seq && Le(_sndWl2, ack))))
        {
            _sndWnd = TcpHeader.Window(segment);
            _sndWl1 = seq;
            _sndWl2 = ack;
        }

        var finAcked = _finSent && _sndUna == _sndNxt;
        switch (_state)
        {
            case TcpFlowState.FinWait1 when finAcked:
                _state = TcpFlowState.FinWait2;
                break;
            case TcpFlowState.Closing when finAcked:
                EnterTimeWait(nowMs);
                break;
            case TcpFlowState.LastAck when finAcked:
                EnterClosed(reset: false);
                return;
        }

        var needAck = zeroWindowProbe;
        if (!payload.IsEmpty && _state is TcpFlowState.Established or TcpFlowState.FinWait1 or TcpFlowState.FinWait2)
        {
            ReceiveData(seq, payload, window);
            needAck = true;
        }

        if ((flags & TcpFlags.Fin) != 0)
        {
            needAck = true;
            // The FIN counts only once every byte before it has arrived.
            if (seq + (uint)payload.Length == _rcvNxt && _state is not (TcpFlowState.CloseWait or TcpFlowState.Closing or TcpFlowState.LastAck))
            {
                if (_state != TcpFlowState.TimeWait)
                {
                    _rcvNxt++;
                    _recvQueue.Complete();
                }

                switch (_state)
                {
                    case TcpFlowState.Established:
                        _state = TcpFlowState.CloseWait;
                        break;
                    case TcpFlowState.FinWait1:
                        if (_finSent && _sndUna == _sndNxt)
                            EnterTimeWait(nowMs);
                        else
                            _state = TcpFlowState.Closing;
                        break;
                    case TcpFlowState.FinWait2:
                    case TcpFlowState.TimeWait:
                        EnterTimeWait(nowMs);
                        break;
                }
            }
        }

        // Our own data may now go out (window opened, handshake done); it carries the ACK.
        var sentBefore = _sndNxt;
        Output(nowMs);
        if (needAck && sentBefore == _sndNxt)
            SendControl(TcpFlags.Ack, _sndNxt);
    }

    /// <summary>In-order bytes go to the receive queue, later ones to reassembly, both only inside the advertised window.</summary>
    private void ReceiveData(uint seq, ReadOnlySpan<byte> payload, uint window)
    {
        // Trim what was already received.
        if (Lt(seq, _rcvNxt))
        {
            var skip = _rcvNxt - seq;
            if (skip >= (uint)payload.Length)
                return;
            payload = payload[(int)skip..];
            seq = _rcvNxt;
        }

        // Trim what lies beyond the advertised window.
        var room = (int)(_rcvNxt + window - seq);
        if (room <= 0)
            return;
        if (payload.Length > room)
            payload = payload[..room];

        if (seq == _rcvNxt)
        {
            _rcvNxt += (uint)_recvQueue.Write(payload);
            _rcvNxt = _reassembly.DrainContiguous(_rcvNxt, _recvQueue);
        }
        else
        {
            _reassembly.TryInsert(seq, payload);
        }
    }

    private void Tick(long nowMs)
    {
        switch (_state)
        {
            case TcpFlowState.Closed:
                return;
            case TcpFlowState.TimeWait:
                if (nowMs - _timeWaitStartMs >= _options.TimeWaitMs)
                    EnterClosed(reset: false);
                return;
        }

        var head = _retx.PeekIfExpired(nowMs, _rtt.RtoMs);
        if (head is not null)
        {
            if (head.Retries >= _options.MaxRetransmissions)
            {
                SendControl(TcpFlags.Rst | TcpFlags.Ack, _sndNxt);
                EnterClosed(reset: true);
                return;
            }

            // The stored packet is resent as it was; its ACK and window fields may be stale.
            _egress(head.PacketBuffer.AsSpan(0, head.PacketLength));
            _retx.MarkRetransmitted(head, nowMs);
            _rtt.Backoff();
            return;
        }

        // Zero-window probe: with nothing in flight and data waiting behind a closed window, an
        // out-of-window ACK (SEG.SEQ = SND.UNA - 1) makes the peer report its current window.
        if (_retx.IsEmpty && (_unsentCount > 0 || (_finRequested && !_finSent)) && _state is TcpFlowState.Established or TcpFlowState.CloseWait
            && _sndWnd == 0)
        {
            if (_persistBackoffMs == 0)
            {
                _persistBackoffMs = _rtt.RtoMs;
                _persistNextMs = nowMs + _persistBackoffMs;
            }
            else if (nowMs >= _persistNextMs)
            {
                SendControl(TcpFlags.Ack, _sndUna - 1);
                _persistBackoffMs = Math.Min(_persistBackoffMs * 2, _options.MaxRtoMs);
                _persistNextMs = nowMs + _persistBackoffMs;
            }
        }
    }

    /// <summary>Sends queued bytes in MSS pieces within the peer's window, then the FIN once the app asked for it.</summary>
    private void Output(long nowMs)
    {
        if (_state is not (TcpFlowState.Established or TcpFlowState.CloseWait))
            return;

        while (_unsentCount > 0)
        {
            var usable = (long)_sndWnd - (_sndNxt - _sndUna);
            if (usable <= 0)
                break;

            var length = (int)Math.Min(Math.Min(_unsentCount, _mss), usable);
            SendSequenced(TcpFlags.Ack | TcpFlags.Psh, default, _sendBuffer.AsSpan(_unsentStart, length), (uint)length, nowMs);
            _unsentStart += length;
            _unsentCount -= length;
        }

        if (_finRequested && !_finSent && _unsentCount == 0)
        {
            SendSequenced(TcpFlags.Fin | TcpFlags.Ack, default, default, 1, nowMs);
            _finSent = true;
            _state = _state == TcpFlowState.Established ? TcpFlowState.FinWait1 : TcpFlowState.LastAck;
        }
    }

    /// <summary>Sends a segment that takes sequence space and queues it for retransmission.</summary>
    private void SendSequenced(TcpFlags flags, ReadOnlySpan<byte> options, ReadOnlySpan<byte> payload, uint seqLength, long nowMs)
    {
        var window = ReceiveWindow();
        var buffer = ArrayPool<byte>.Shared.Rent(TcpEgressBuilder.Overhead(Key, options.Length) + payload.Length);
        var ack = (flags & TcpFlags.Ack) != 0 ? _rcvNxt : 0;
        var written = TcpEgressBuilder.Build(buffer, Key, _sndNxt, ack, flags, (ushort)window, options, payload);
        _lastAdvertisedWindow = window;
        _egress(buffer.AsSpan(0, written));
        _retx.Enqueue(_sndNxt, _sndNxt + seqLength, buffer, written, nowMs);
        _sndNxt += seqLength;
    }

    /// <summary>Sends a segment that takes no sequence space (ACK, RST).</summary>
    private void SendControl(TcpFlags flags, uint seq)
    {
        var window = (flags & TcpFlags.Rst) != 0 ? 0 : ReceiveWindow();
        Span<byte> buffer = stackalloc byte[80];
        var written = TcpEgressBuilder.Build(buffer, Key, seq, (flags & TcpFlags.Ack) != 0 ? _rcvNxt : 0, flags, (ushort)window);
        if ((flags & TcpFlags.Rst) == 0)
            _lastAdvertisedWindow = window;
        if (written > 0)
            _egress(buffer[..written]);
    }

    /// <summary>The receive window: free receive-queue space, capped to 16 bits (no window scale is sent).</summary>
    private int ReceiveWindow() => Math.Min(_recvQueue.AvailableSpace, ushort.MaxValue);

    private void AppendUnsent(ReadOnlySpan<byte> data)
    {
        if (_unsentStart + _unsentCount + data.Length > _sendBuffer.Length)
        {
            _sendBuffer.AsSpan(_unsentStart, _unsentCount).CopyTo(_sendBuffer);
            _unsentStart = 0;
        }

        data.CopyTo(_sendBuffer.AsSpan(_unsentStart + _unsentCount));
        _unsentCount += data.Length;
    }

    private void EnterTimeWait(long nowMs)
    {
        _state = TcpFlowState.TimeWait;
        _timeWaitStartMs = nowMs;
    }

    private void EnterClosed(bool reset)
    {
        _state = TcpFlowState.Closed;
        WasReset |= reset;
        _recvQueue.Complete();
        WakeSender();
        Defer(() =>
        {
            _established.TrySetResult(false);
            _closed.TrySetResult();
        });
    }

    private void WakeSender()
    {
        var waiter = _sendWaiter;
        if (waiter is null)
            return;
        _sendWaiter = null;
        Defer(() => waiter.TrySetResult());
    }

    private void Defer(Action action) => (_deferred ??= new()).Add(action);

    private List<Action>? TakeDeferred()
    {
        var deferred = _deferred;
        _deferred = null;
        return deferred;
    }

    private static void RunDeferred(List<Action>? deferred)
    {
        if (deferred is null)
            return;
        foreach (var action in deferred)
            action();
    }
}
