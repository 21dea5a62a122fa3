namespace Draretix.Net.Tun2socks.Internal.Tcp;

/// <summary>
/// TCP timing/sizing knobs for the per-connection state machine.
/// </summary>
internal sealed record TcpFlowOptions
{
    /// <summary>
    /// Local MSS signaled in our outbound SYN-ACK (the standard Ethernet MSS).
    /// </summary>
    public ushort LocalMss { get; init; } = 1460;

    /// <summary>
    /// Receive buffer size for outbound (server→app) flow control.
    /// </summary>
    public int ReceiveBufferSize { get; init; } = 65_536;

    /// <summary>
    /// Initial TCP send sequence number for outbound SYN-ACK packets.
    /// </summary>
    public uint InitialSequenceNumber { get; init; } = 1u << 30;

    /// <summary>
    /// TIME_WAIT duration in ms.
    /// </summary>
    public int TimeWaitMs { get; init; } = 30_000;

    /// <summary>
    /// Initial retransmission timeout in ms.
    /// </summary>
    public int InitialRtoMs { get; init; } = 1_000;

    /// <summary>Minimum RTO clamp in ms.</summary>
    public int MinRtoMs { get; init; } = 200;

    /// <summary>Maximum RTO clamp in ms.</summary>
    public int MaxRtoMs { get; init; } = 60_000;

    /// <summary>Maximum number of retransmissions of one outbound segment before reset.</summary>
    public int MaxRetransmissions { get; init; } = 5;

    /// <summary>
    /// Maximum number of buffered out-of-order inbound segments, counted in segments
    /// (not milliseconds).
    /// </summary>
    public int MaxReassemblySegments { get; init; } = 16;
}
