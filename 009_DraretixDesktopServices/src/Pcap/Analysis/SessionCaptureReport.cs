/*
 * Holds a session's wire-level capture results as plain data: counters, handshake RTT statistics,
 * per-host summaries, problem connections and text findings, with no logic of its own.
 */
using System.Collections.Generic;

namespace Draretix.Desktop.Services.Pcap.Analysis;

/// <summary>
/// Wire-level analysis of a full session's captured traffic.
/// </summary>
public sealed class SessionCaptureReport
{
    public int ConnectionsWithCapture { get; init; }

    public int ConnectionsAnalyzed { get; init; }

    public int ConnectionsHealthy { get; init; }

    public int ConnectionsDegraded { get; init; }

    public int TotalPackets { get; init; }

    public int TotalRetransmissions { get; init; }

    public int TotalResets { get; init; }

    public int TotalZeroWindows { get; init; }

    /// <summary>
    /// Nullable, so a session can report that it has no RTT value instead of a misleading zero.
    /// </summary>
    public double? HandshakeRttMedianMs { get; init; }

    public double? HandshakeRttP95Ms { get; init; }

    /// <summary>
    /// Defaults to an empty list, so readers can enumerate it when no host list is given at
    /// initialization.
    /// </summary>
    public List<HostCaptureSummary> Hosts { get; init; } = new();

    /// <summary>Connections with measurable problems.</summary>
    public List<ConnectionCaptureBrief> WorstConnections { get; init; } = new();

    /// <summary>Session-level findings of the analysis.</summary>
    public List<string> Findings { get; init; } = new();

    /// <summary>Short hint for manual follow-up.</summary>
    public string? Hint { get; init; }
}

/// <summary>
/// Element type of WorstConnections, giving one connection's counters and verdict.
/// </summary>
public sealed class ConnectionCaptureBrief
{
    public int ConnectionId { get; init; }

    /// <summary>
    /// Has no default, so unlike HostCaptureSummary.Host it is null unless set at initialization.
    /// </summary>
    public string Host { get; init; }

    public int Requests { get; init; }

    public int Packets { get; init; }

    public double? HandshakeRttMs { get; init; }

    public int Retransmissions { get; init; }

    public int MissingSegments { get; init; }

    public int ZeroWindows { get; init; }

    public bool Reset { get; init; }

    /// <summary>TLS version of the connection.</summary>
    public string? TlsVersion { get; init; }

    /// <summary>Health of the connection.</summary>
    public string Health { get; init; } = "";

    public string? TopFinding { get; init; }
}
