/*
 * Options for turning a tunnel on, with defaults of no process names or bypass entries, IPv6
 * captured, QUIC blocked and hardcoded DNS not captured.
 */
namespace Draretix.Desktop.Services.Models;

public class TunnelOnRequest
{
    public string[] ProcessNames { get; set; } = System.Array.Empty<string>();

    public bool CaptureHardcodedDns { get; set; }

    public bool CaptureIpv6 { get; set; } = true;

    public string[] Bypass { get; set; } = System.Array.Empty<string>();

    public string UnsniffedPolicy { get; set; } = "BypassNonHttp";

    public bool BlockQuic { get; set; } = true;
}
