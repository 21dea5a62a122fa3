using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;

namespace Draretix.Net.Tun2socks;

/// <summary>
/// What a <see cref="Tun2socks"/> engine runs on: the packet channel, the SOCKS5 upstream and the
/// per-flow routing inputs.
/// </summary>
public sealed record Tun2socksOptions
{
    /// <summary>The tunnel device's packet channel.</summary>
    public required IIpPacketChannel Channel { get; init; }

    /// <summary>The tunnel MTU: sizes TCP segments and UDP replies written back.</summary>
    public int Mtu { get; init; } = 1500;

    /// <summary>The SOCKS5 server proxied flows are connected through.</summary>
    public required IPEndPoint Socks5EndPoint { get; init; }

    /// <summary>The fake-IP DNS server; <c>null</c> disables it.</summary>
    public MappedDnsOptions? MappedDns { get; init; }

    /// <summary>Keeps an upstream socket off the tunnel (the device's <c>ProtectSocket</c>).</summary>
    public Action<Socket>? Protect { get; init; }

    /// <summary>The uplink's DNS servers, used to resolve fake-IP names off-tunnel for direct flows.</summary>
    public IReadOnlyList<IPAddress> UplinkDnsServers { get; init; } = Array.Empty<IPAddress>();

    /// <summary>Chooses each new TCP flow's route; <c>null</c> proxies every flow.</summary>
    public Func<TunnelFlowContext, FlowRoute>? RouteSelector { get; init; }

    /// <summary>What becomes of a proxied flow whose first bytes are neither HTTP nor a TLS ClientHello.</summary>
    public UnsniffedPolicy UnsniffedPolicy { get; init; } = UnsniffedPolicy.TunnelByIp;

    /// <summary>UDP destination ports whose datagrams are dropped.</summary>
    public IReadOnlySet<int> BlockedUdpPorts { get; init; } = new HashSet<int>();

    /// <summary>Answers DNS queries sent to any address on port 53, not only to the fake DNS address.</summary>
    public bool HijackAllDnsPorts { get; init; }

    /// <summary>Told about each session once its upstream socket is connected.</summary>
    public Action<TunnelSessionInfo>? SessionSink { get; init; }

    public ILoggerFactory? LoggerFactory { get; init; }
}
