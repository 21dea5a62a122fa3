/*
 * A platform tunnel device exposes its packet channel, uplink and mapped DNS settings, protects
 * given sockets, configures networking asynchronously and is disposed asynchronously.
 */
using System.Net.Sockets;

namespace Draretix.Net.Tun2socks.Platform;

public interface ISystemTunnelDevice : IAsyncDisposable
{
    IIpPacketChannel Channel { get; }

    PhysicalUplink Uplink { get; }

    MappedDnsOptions MappedDns { get; }

    void ProtectSocket(Socket socket);

    ValueTask ConfigureNetworkAsync(CancellationToken cancellationToken = default);
}
