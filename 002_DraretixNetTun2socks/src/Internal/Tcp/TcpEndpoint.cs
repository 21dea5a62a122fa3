using System.Security.Cryptography;
using Draretix.Net.Tun2socks.Internal.Ip;

namespace Draretix.Net.Tun2socks.Internal.Tcp;

/// <summary>
/// The stack-side TCP engine and the single owner of the connection table (one flow per
/// <see cref="TcpFlowKey"/>). Feed every TUN-read IP packet in through <see cref="OnInboundIpPacket"/>;
/// the engine demultiplexes it to the matching <see cref="TcpFlow"/>, materializes a flow for a new
/// inbound SYN, and answers a segment it cannot accept (no pure SYN, filter rejected) with a RST.
/// Flows reaped by the tick sweep are removed from the table, surfaced through
/// <see cref="FlowClosed"/>, and disposed.
/// </summary>
/// <remarks>
/// The engine produces bytes; the caller consumes them through the <see cref="TcpEgressCallback"/> the
/// engine was constructed with. The engine owns no threads or timers: the caller drives inbound packets
/// and ticks. Packet processing, the tick sweep and disposal of the table run under one engine-wide
/// lock; <see cref="FlowClosed"/> is raised after that lock is released.
/// </remarks>
internal sealed partial class TcpEndpoint : IDisposable
{
    private readonly Dictionary<TcpFlowKey, TcpFlow> _flows = new();
    private readonly object _lock = new();
    private readonly TcpEgressCallback _egress;
    private readonly TcpFlowOptions _flowOptions;
    private readonly Func<TcpFlowKey, bool>? _acceptFilter;
    private readonly Func<uint> _isnGenerator;
    private bool _disposed;

    /// <summary>
    /// Creates the engine. <paramref name="egress"/> and <paramref name="flowOptions"/> default-construct
    /// into every accepted flow: SYN-RECEIVED initialization (RFC 9293 section 3.10.7.2) starts from
    /// <paramref name="flowOptions"/>, with a fresh ISN drawn per flow from <paramref name="isnGenerator"/>
    /// (default: a cryptographically random 32-bit value). The optional <paramref name="acceptFilter"/> is
    /// consulted once per candidate new flow with its peer-sent tuple key; <c>false</c> makes the engine
    /// RST the SYN instead of creating a flow.
    /// </summary>
    public TcpEndpoint(
        TcpEgressCallback egress,
        TcpFlowOptions flowOptions,
        Func<TcpFlowKey, bool>? acceptFilter = null,
        Func<uint>? isnGenerator = null)
    {
        ArgumentNullException.ThrowIfNull(egress);
        ArgumentNullException.ThrowIfNull(flowOptions);

        _egress = egress;
        _flowOptions = flowOptions;
        _acceptFilter = acceptFilter;
        _isnGenerator = isnGenerator ?? RandomIsn;
    }

    /// <summary>Raised once when a SYN materializes a new flow, before the flow moves any segment.</summary>
    public event Action<TcpFlow>? FlowAccepted;

    /// <summary>Raised once after a flow is removed from the table by the tick reap, right before it is disposed.</summary>
    public event Action<TcpFlow>? FlowClosed;

    /// <summary>Number of live flows in the table. A snapshot; may change on the next pump step.</summary>
    public int FlowCount
    {
        // Reads take the same lock as packet processing, so the count never observes a dictionary
        // in the middle of a mutation.
        get { lock (_lock) return _flows.Count; }
    }

    /// <summary>A snapshot of the live flows. A snapshot; the table may change on the next pump step.</summary>
    public IReadOnlyCollection<TcpFlow> Flows
    {
        get
        {
            lock (_lock) return _flows.Values.ToArray();
        }
    }

    /// <summary>Looks up a live flow by its peer-sent tuple key.</summary>
    public bool TryGetFlow(in TcpFlowKey key, out TcpFlow flow)
    {
        lock (_lock)
            return _flows.TryGetValue(key, out flow!);
    }

    /// <summary>
    /// Processes one IPv4 or IPv6 packet received from the TUN device, handing it to the
    /// version-specific path. Throws <see cref="ObjectDisposedException"/> once the engine is disposed.
    /// </summary>
    public void OnInboundIpPacket(ReadOnlySpan<byte> ipPacket, long nowMs)
    {
        lock (_lock)
        {
            // The check is inside the lock, so a Dispose that runs concurrently cannot empty the
            // table while a packet is being dispatched.
            ObjectDisposedException.ThrowIf(_disposed, this);

            // Packets of any other or unparseable version fall through and are dropped without a
            // reply.
            switch (IpPacketParser.GetVersion(ipPacket))
            {
                case IpVersion.V4:
                    ProcessV4(ipPacket, nowMs);
                    break;
                case IpVersion.V6:
                    ProcessV6(ipPacket, nowMs);
                    break;
            }
        }
    }

    /// <summary>
    /// Advances every flow's timers against the single monotonic clock, then removes and disposes flows
    /// that reached <see cref="TcpFlowState.Closed"/>.
    /// </summary>
    public void OnTick(long nowMs)
    {
        List<(TcpFlowKey Key, TcpFlow Flow)>? reaped = null;

        lock (_lock)
        {
            if (_disposed)
            {
                return;
            }

            // Removal is deferred to a second pass because changing a Dictionary while enumerating
            // it throws.
            foreach (var (key, flow) in _flows)
            {
                flow.OnTick(nowMs);
                if (flow.State == TcpFlowState.Closed)
                {
                    (reaped ??= new()).Add((key, flow));
                }
            }

            if (reaped is not null)
            {
                foreach (var (key, _) in reaped)
                {
                    _flows.Remove(key);
                }
            }
        }

        // Handlers run outside the lock, so a FlowClosed handler can call back into the engine
        // without deadlocking. A flow leaves the table before its handler runs.
        if (reaped is not null)
        {
            foreach (var (_, flow) in reaped)
            {
                FlowClosed?.Invoke(flow);
                flow.Dispose();
            }
        }
    }

    /// <summary>
    /// Disposes every flow and empties the table. Idempotent; further <see cref="OnInboundIpPacket"/>
    /// calls throw <see cref="ObjectDisposedException"/>. No events fire for flows closed here.
    /// </summary>
    public void Dispose()
    {
        TcpFlow[] toDispose;
        lock (_lock)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            // Flows are copied and then disposed outside the lock. This keeps flow disposal from
            // running while holding the engine lock.
            toDispose = _flows.Values.ToArray();
            _flows.Clear();
        }

        foreach (var flow in toDispose)
        {
            flow.Dispose();
        }
    }

    private void Dispatch(in TcpFlowKey key, ReadOnlySpan<byte> tcpSegment, long nowMs)
    {
        // An existing flow receives every segment, including RSTs and duplicate SYNs. Rejection
        // logic below only ever applies to unknown keys.
        if (_flows.TryGetValue(key, out var existing))
        {
            existing.OnSegment(tcpSegment, nowMs);
            return;
        }

        var flags = TcpHeader.Flags(tcpSegment);
        // An incoming RST for an unknown key is dropped silently; a RST is never answered with a RST.
        if ((flags & TcpFlags.Rst) != 0)
        {
            return;
        }

        var pureSyn = (flags & TcpFlags.Syn) != 0 && (flags & TcpFlags.Ack) == 0;
        // A filter returning null counts as accept. The filter is skipped for other non-SYN segments,
        // which are reset without consulting it.
        if (!pureSyn || _acceptFilter?.Invoke(key) == false)
        {
            EmitRst(key, tcpSegment);
            return;
        }

        // Each flow gets its own ISN by copying the shared options record; the engine's copy is
        // never changed.
        var options = _flowOptions with { InitialSequenceNumber = _isnGenerator() };
        var flow = TcpFlow.AcceptFromSyn(key, tcpSegment, options, _egress, nowMs);
        _flows[key] = flow;
        // FlowAccepted runs inside the engine lock, so a handler that blocks stalls all packet
        // processing and ticks.
        FlowAccepted?.Invoke(flow);
    }

    /// <summary>
    /// Emits a RST,ACK for a segment with no acceptable flow. The sequence number is <c>SEG.ACK</c> when
    /// the offending segment carried an ACK and 0 otherwise; the acknowledgment number is
    /// <c>SEG.SEQ+SEG.LEN</c>, so a rejected SYN still has its own SYN sequence byte acknowledged.
    /// </summary>
    private void EmitRst(in TcpFlowKey key, ReadOnlySpan<byte> incoming)
    {
        var headerLength = TcpHeader.DataOffset(incoming);
        var payloadLength = incoming.Length - headerLength;
        var flags = TcpHeader.Flags(incoming);
        // SYN and FIN each count as one sequence byte. For example, a bare SYN with seq 1000 gets
        // the ACK 1001.
        var segLen = (uint)(payloadLength
                            + ((flags & TcpFlags.Syn) != 0 ? 1 : 0)
                            + ((flags & TcpFlags.Fin) != 0 ? 1 : 0));
        uint rstSequence = (flags & TcpFlags.Ack) != 0 ? TcpHeader.AcknowledgmentNumber(incoming) : 0u;
        uint rstAck = TcpHeader.SequenceNumber(incoming) + segLen;

        // 100 bytes leaves room for an IPv6 header (40) plus a TCP header with no options (20); if
        // Build returns zero, nothing is sent.
        Span<byte> buf = stackalloc byte[100];
        int written = TcpEgressBuilder.Build(buf, key, rstSequence, rstAck, TcpFlags.Rst | TcpFlags.Ack, 0, default, default);
        if (written > 0)
        {
            _egress(buf[..written]);
        }
    }

    /// <summary>Draws an initial sequence number from a cryptographically strong RNG.</summary>
    private static uint RandomIsn()
    {
        Span<byte> bytes = stackalloc byte[sizeof(uint)];
        RandomNumberGenerator.Fill(bytes);
        // The byte order only fixes how random bytes become an integer; any 32-bit value is a
        // valid ISN, including 0.
        return System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(bytes);
    }
}
