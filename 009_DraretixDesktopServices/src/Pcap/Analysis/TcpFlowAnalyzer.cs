using System.Net.Sockets;

namespace Draretix.Desktop.Services.Pcap.Analysis;

/// <summary>
/// AtMs is measured from the start of the capture; FrameNumber matches RawFrame.Number, which
/// counts from 1.
/// </summary>
public sealed record TcpEvent(
    TcpEventKind Kind,
    FlowDirection Direction,
    double AtMs,
    DateTime AtUtc,
    int FrameNumber,
    string Detail);

/// <summary>Counters for one direction of the exchange.</summary>
public sealed class TcpDirectionStats
{
    public FlowDirection Direction { get; init; }

    public int Packets { get; set; }

    public int PayloadSegments { get; set; }

    public long PayloadBytes { get; set; }

    /// <summary>Segments seen more than once.</summary>
    public int Retransmissions { get; set; }

    /// <summary>Payload bytes carried more than once.</summary>
    public long RetransmittedBytes { get; set; }

    /// <summary>
    /// Counted apart from the other retransmissions, so they indicate resends that followed
    /// duplicate acknowledgements rather than a timeout.
    /// </summary>
    public int FastRetransmissions { get; set; }

    /// <summary>
    /// Segments below the next expected sequence number that are not counted as retransmissions.
    /// </summary>
    public int OutOfOrderSegments { get; set; }

    /// <summary>Gaps in the byte stream: a segment arrived past the next expected sequence number.</summary>
    public int MissingSegments { get; set; }

    /// <summary>
    /// Repeated acknowledgements for the same sequence number with no new data, which usually
    /// signal loss ahead of the receiver.
    /// </summary>
    public int DuplicateAcks { get; set; }

    public int ZeroWindowEvents { get; set; }

    public int WindowFullEvents { get; set; }

    public int KeepAlives { get; set; }

    /// <summary>
    /// From the SYN options. Null when the handshake was not captured or the option was absent.
    /// </summary>
    public ushort? MaximumSegmentSize { get; set; }

    /// <summary>
    /// Shift count from the SYN option; advertised windows are multiplied by 2 raised to it. Null
    /// when it was not negotiated.
    /// </summary>
    public byte? WindowScaleShift { get; set; }

    public bool SackPermitted { get; set; }

    public bool TimestampsEnabled { get; set; }

    public bool EcnNegotiated { get; set; }

    /// <summary>Largest window this party advertised, in bytes after scaling.</summary>
    public long MaxAdvertisedWindow { get; set; }

    /// <summary>Smallest window advertised once the connection was up; what the peer actually had to work with.</summary>
    public long MinAdvertisedWindowAfterHandshake { get; set; } = long.MaxValue;

    /// <summary>Largest payload carried in a single segment.</summary>
    public int MaxSegmentPayload { get; set; }

    public bool HandshakeSeen { get; set; }
}

public sealed class RttStats
{
    /// <summary>
    /// Percentile and extreme fields are null when Samples is 0.
    /// </summary>
    public int Samples { get; init; }

    public double? MinMs { get; init; }

    public double? MedianMs { get; init; }

    public double? P95Ms { get; init; }

    public double? MaxMs { get; init; }

    public double? AverageMs { get; init; }
}

/// <summary>One slice of the capture: payload each way with the time it covers.</summary>
public sealed class ThroughputBucket
{
    /// <summary>
    /// Bounds are in milliseconds from the start of the capture.
    /// </summary>
    public double FromMs { get; init; }

    public double ToMs { get; init; }

    public long OutboundBytes { get; set; }

    public long InboundBytes { get; set; }
}

public sealed class TcpFlowAnalysis
{
    public int TotalPackets { get; init; }

    public int NonTcpFrames { get; init; }

    public DateTime? FirstPacketUtc { get; init; }

    public DateTime? LastPacketUtc { get; init; }

    /// <summary>
    /// Zero when the capture held one packet or none.
    /// </summary>
    public double DurationMs { get; init; }

    /// <summary>"address:port" for each party.</summary>
    public string ClientEndpoint { get; init; }

    public string ServerEndpoint { get; init; }

    // --- Handshake ---

    public bool HandshakeCaptured { get; init; }

    /// <summary>SYN to SYN-ACK: the network round trip before either side sent application data.</summary>
    public double? HandshakeRttMs { get; init; }

    /// <summary>SYN-ACK to the final handshake ACK.</summary>
    public double? HandshakeAckDelayMs { get; init; }

    // --- Close ---

    /// <summary>How the connection ended. Empty when the capture ended with the
    /// connection still open, which is expected for a keep-alive connection.</summary>
    public string CloseSummary { get; init; } = "";

    /// <summary>When the opening SYN was sent and when it was answered, in milliseconds
    /// from the start of the capture. Null when the handshake was not captured.</summary>
    public double? SynAtMs { get; init; }

    public double? SynAckAtMs { get; init; }

    /// <summary>
    /// Null when neither side was seen closing the connection.
    /// </summary>
    public FlowDirection? ClosedBy { get; init; }

    public bool ResetSeen { get; init; }

    public double? FirstFinAtMs { get; init; }

    public double? ResetAtMs { get; init; }

    // --- Performance ---

    /// <summary>The server's TTL.</summary>
    public byte? ServerTtl { get; init; }

    /// <summary>RTT measured from data and its acknowledgement, the figure that reflects real application
    /// latency rather than the handshake alone.</summary>
    public RttStats DataRtt { get; init; } = new();

    public TcpDirectionStats Outbound { get; init; } = new() { Direction = FlowDirection.Outbound };

    public TcpDirectionStats Inbound { get; init; } = new() { Direction = FlowDirection.Inbound };

    /// <summary>Chronological events of the connection.</summary>
    public List<TcpEvent> Events { get; init; } = new();

    /// <summary>Payload per direction in time buckets, for a real shape of the transfer.</summary>
    public List<ThroughputBucket> Throughput { get; init; } = new();

    /// <summary>Overall verdict.</summary>
    public string Health { get; set; } = "";

    /// <summary>Human readable findings.</summary>
    public List<string> Findings { get; init; } = new();
}
