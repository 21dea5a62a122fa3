using System.Collections.Generic;

namespace Draretix.Desktop.Services.Pcap.Analysis;

/// <summary>
/// Wire-level timing analysis for a single exchange (request / response pair),
/// derived from the capture of its connection.
/// </summary>
public sealed record ExchangeWireAnalysis
{
    /// <summary>Identifier of the exchange.</summary>
    public int ExchangeId { get; init; }

    /// <summary>Identifier of the connection the exchange was mapped to.</summary>
    public int ConnectionId { get; init; }

    /// <summary>True when the exchange could be located on its connection's capture.</summary>
    public bool Correlated { get; init; }

    /// <summary>When not correlated, why.</summary>
    public string? Note { get; init; }

    /// <summary>Exchange start, in ms relative to the mapped connection.</summary>
    public double? ExchangeStartMs { get; init; }

    /// <summary>
    /// Exchanges on the same mapped connection whose span overlaps this one's.
    /// </summary>
    public int ConcurrentExchangesOnConnection { get; init; }

    /// <summary>
    /// True when the same connection also carries other exchanges (the
    /// connection was reused).
    /// </summary>
    public bool ConnectionReused { get; init; }

    /// <summary>The exchange's phases on its connection's wire timeline.</summary>
    public List<WirePhase> Phases { get; init; } = new();

    /// <summary>
    /// Time the exchange spent waiting at the proxy.
    /// </summary>
    public int? ProxyWaitingMs { get; init; }

    /// <summary>
    /// Waiting time as measured on the wire.
    /// </summary>
    public double? WireWaitingMs { get; init; }

    /// <summary>
    /// Milliseconds from sending the request bytes until they were acknowledged.
    /// </summary>
    public double? RequestAckedAfterMs { get; init; }

    /// <summary>Time the server spent before responding.</summary>
    public double? ServerThinkTimeMs { get; init; }

    /// <summary>
    /// Connection handshake RTT.
    /// </summary>
    public double? HandshakeRttMs { get; init; }

    /// <summary>Short wire-level verdict.</summary>
    public string Verdict { get; init; } = "";

    /// <summary>Evidence lines supporting <see cref="Verdict"/>.</summary>
    public List<string> Evidence { get; init; } = new();
}
