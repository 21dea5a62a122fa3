using System.Net.Sockets;
using System.Runtime.Versioning;

namespace Draretix.Net.Tun2socks.Platform.Macos;

/// <summary>
/// macOS <see cref="ISystemTunnelDevice"/>: an <c>utun</c> device plus the host network plumbing.
/// <see cref="ConfigureNetworkAsync"/> engages the host routing.
/// <see cref="DisposeAsync"/> restores the host state.
/// </summary>
[SupportedOSPlatform("macos")]
internal sealed class MacosTunnelDevice : ISystemTunnelDevice, IAsyncDisposable
{
    private readonly MacosTunAdapter _adapter;
    private readonly MacosNetworkConfigurator _configurator;
    /// <summary>
    /// 0 = live, 1 = disposed; it is swapped atomically so concurrent DisposeAsync calls tear down
    /// only once.
    /// </summary>
    private int _disposed;

    internal MacosTunnelDevice(
        MacosTunAdapter adapter,
        PhysicalUplink uplink,
        MappedDnsOptions mappedDns,
        MacosNetworkConfigurator configurator)
    {
        _adapter = adapter;
        Uplink = uplink;
        MappedDns = mappedDns;
        _configurator = configurator;
    }

    /// <summary>The IP packet channel of the <c>utun</c> device.</summary>
    public IIpPacketChannel Channel => _adapter.Channel;

    /// <summary>The physical uplink discovered when the device was created.</summary>
    public PhysicalUplink Uplink { get; }

    /// <summary>Map-DNS configuration for the in-process nameserver.</summary>
    public MappedDnsOptions MappedDns { get; }


    /// <summary>
    /// Exempts an outbound socket from the tunnel by pinning it to the physical uplink, so its traffic
    /// does not loop back into <c>utun</c>. Must be called before <c>Connect</c>/<c>Bind</c>, and for
    /// <i>every</i> outbound socket.
    /// </summary>
    public void ProtectSocket(Socket socket)
    {
        ArgumentNullException.ThrowIfNull(socket);
        Uplink.Protect(socket);
    }

    public ValueTask ConfigureNetworkAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Apply runs synchronously; the token is only checked before it starts, so cancellation
        // cannot interrupt it midway.
        _configurator.Apply();
        return ValueTask.CompletedTask;
    }

    public ValueTask DisposeAsync()
    {
        // Repeated or concurrent calls return at once without touching the configurator or adapter
        // again.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return ValueTask.CompletedTask;
        // Host routing is restored before the utun is closed, so routes never point at an
        // interface that no longer exists.
        _configurator.Dispose();
        _adapter.Dispose();
        return ValueTask.CompletedTask;
    }
}
