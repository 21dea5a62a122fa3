using System.Net;

namespace Draretix.Net.Tun2socks;

/// <summary>
/// Diagnostic details of an active tunnel session, surfaced by <c>ITunnelSessions</c> so
/// tests and tools can answer &quot;what did this flow egress as?&quot; without relying on the
/// adapter's own observation socket.
/// </summary>
public sealed class TunnelSessionInfo
{
    /// <summary>Initializes a session snapshot.</summary>
    public TunnelSessionInfo(IPEndPoint origin, IPEndPoint destination, IPEndPoint? upstreamLocalEndPoint)
    {
        // Only the upstream local endpoint is nullable; origin and destination are stored without
        // checks.
        Origin = origin;
        Destination = destination;
        // Null here means the upstream connector has not yet been selected, not that binding
        // failed.
        UpstreamLocalEndPoint = upstreamLocalEndPoint;
    }

    /// <summary>The local endpoint the flow originates from.</summary>
    public IPEndPoint Origin { get; }

    /// <summary>The destination endpoint of the flow.</summary>
    public IPEndPoint Destination { get; }

    /// <summary>
    /// The source endpoint the flow was <em>actually</em> bound to, once the upstream
    /// connector has been selected — e.g. the physical NIC address when traffic was forced
    /// off a dual-homed host's preferred interface. <c>null</c> while the upstream remains
    /// unmaterialized (e.g. a pre-controller capture session).
    /// </summary>
    public IPEndPoint? UpstreamLocalEndPoint { get; }
}
