namespace Draretix.Interop.Tun2socks.Cli;

/// <summary>
/// Init-only settings with defaults, so an options object built with no initializers already gives
/// relaying of unsniffed flows, QUIC blocking and hardcoded DNS capture.
/// </summary>
public sealed record TunnelTrafficOptions
{
    /// <summary>
    /// What to do with flows whose host cannot be sniffed. By default they get relayed
    /// as raw TCP/UDP (BypassNonHttp).
    /// </summary>
    public string UnsniffedPolicy { get; init; } = "BypassNonHttp";

    /// <summary>Blackhole UDP/443 covered by the TUN route so the browser retries over TCP/TLS
    /// where the host can be sniffed.</summary>
    public bool BlockQuic { get; init; } = true;

    /// <summary>Capture plain :53 DNS sent to a hardcoded resolver and answer it locally, so apps
    /// that bypass local DNS still get resolved.</summary>
    public bool CaptureHardcodedDns { get; init; } = true;
}
