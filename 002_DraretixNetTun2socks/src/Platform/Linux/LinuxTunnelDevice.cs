/*
 * Holds the adapter, uplink, DNS settings and configurator built by LinuxTunnel.Create. It
 * forwards the packet channel and socket protection, applies the network plan when
 * ConfigureNetworkAsync is called, and tears both parts down on disposal.
 */
using System;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;

namespace Draretix.Net.Tun2socks.Platform.Linux;

[SupportedOSPlatform("linux")]
internal sealed class LinuxTunnelDevice : ISystemTunnelDevice
{
    private readonly LinuxTunAdapter _adapter;
    private readonly LinuxNetworkConfigurator _configurator;
    private int _disposed;

    internal LinuxTunnelDevice(LinuxTunAdapter adapter, PhysicalUplink uplink,
                               MappedDnsOptions mappedDns, LinuxNetworkConfigurator configurator)
    {
        _adapter = adapter;
        Uplink = uplink;
        MappedDns = mappedDns;
        _configurator = configurator;
    }

    public IIpPacketChannel Channel => _adapter.Channel;

    public PhysicalUplink Uplink { get; }

    public MappedDnsOptions MappedDns { get; }

    public void ProtectSocket(Socket socket)
    {
        ArgumentNullException.ThrowIfNull(socket);
        Uplink.Protect(socket);
    }

    public ValueTask ConfigureNetworkAsync(CancellationToken cancellationToken = default)
    {
        // Cancellation is observed only before Apply; Apply runs synchronously and the returned
        // task is already complete.
        cancellationToken.ThrowIfCancellationRequested();
        _configurator.Apply();
        return ValueTask.CompletedTask;
    }

    public ValueTask DisposeAsync()
    {
        // Only the first call, even among concurrent ones, reaches the teardown; every later call
        // returns at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return ValueTask.CompletedTask;

        // Leave the host routable: drop our rules/routes before closing the fd.
        _configurator.Dispose();
        _adapter.Dispose();
        return ValueTask.CompletedTask;
    }
}
