namespace Draretix.Desktop.Services.Pcap.Analysis;

/// <summary>
/// Per-host rollup of captured connections; counters are settable so they can be accumulated while
/// connections are grouped by host.
/// </summary>
public sealed class HostCaptureSummary
{
    public string Host { get; init; } = "";

    public int Connections { get; set; }

    public int Requests { get; set; }

    /// <summary>
    /// Null when no connection of the host yielded a handshake RTT.
    /// </summary>
    public double? HandshakeRttMedianMs { get; set; }

    public double? HandshakeRttMaxMs { get; set; }

    public int Retransmissions { get; set; }

    public int Resets { get; set; }

    public int ZeroWindows { get; set; }

    /// <summary>TLS versions the connections of this host negotiated.</summary>
    public string? TlsVersions { get; set; }

    /// <summary>ALPN protocols the connections of this host negotiated.</summary>
    public string? Alpn { get; set; }
}
