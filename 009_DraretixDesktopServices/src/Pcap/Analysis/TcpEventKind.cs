using System.Text.Json.Serialization;

namespace Draretix.Desktop.Services.Pcap.Analysis;

/// <summary>
/// Classification of a TCP health / congestion event detected in a captured flow.
/// Values mirror the classes Wireshark surfaces as expert information.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum TcpEventKind
{
    /// <summary>A retransmission with no intervening triple duplicate ACK (timer driven).</summary>
    Retransmission,

    /// <summary>
    /// A retransmission triggered by a triple duplicate ACK, shortly after the corresponding
    /// out-of-order segments — the strongest congestion / path-loss signal.
    /// </summary>
    FastRetransmission,

    /// <summary>A retransmission that re-sends data already cumulatively acknowledged.</summary>
    SpuriousRetransmission,

    /// <summary>A segment that arrived after later sequence numbers.</summary>
    OutOfOrder,

    /// <summary>A lower sequence number leaped over, implying an unseen (dropped) segment below.</summary>
    MissingSegment,

    /// <summary>An ACK repeating the current cumulative ACK number without advancing it.</summary>
    DuplicateAck,

    /// <summary>The receiver advertised a zero receive window, stalling the sender.</summary>
    ZeroWindow,

    /// <summary>An in-flight window greater than or equal to the receiver window (pipe full).</summary>
    WindowFull,

    /// <summary>A TCP keep-alive probe or its response.</summary>
    KeepAlive,

    /// <summary>The connection was forcibly closed by a RST segment.</summary>
    Reset,

    /// <summary>The connection was closed gracefully by a FIN segment.</summary>
    Fin,

    /// <summary>A long quiet period with no traffic between two segments.</summary>
    IdleGap,
}
