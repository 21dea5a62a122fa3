using System.Net;

namespace Draretix.Net.Tun2socks;

/// <summary>
/// Minimal per-flow information passed to an upstream resolver — the endpoints of a flow
/// accepted by the tun2socks netstack.
/// </summary>
public readonly struct TunnelFlowContext
{
    /// <summary>Initializes a flow context.</summary>
    /// <param name="origin">The local endpoint the flow originates from.</param>
    /// <param name="destination">The destination endpoint — typically a fake-IP address standing
    /// in for a hostname a DNS resolver assigned earlier.</param>
    public TunnelFlowContext(IPEndPoint origin, IPEndPoint destination)
    {
        // Neither endpoint is null-checked; as a struct, a default instance carries null for both.
        Origin = origin;
        Destination = destination;
    }

    /// <summary>The local endpoint the flow originates from.</summary>
    public IPEndPoint Origin { get; }

    /// <summary>The destination endpoint of the flow.</summary>
    public IPEndPoint Destination { get; }
}
