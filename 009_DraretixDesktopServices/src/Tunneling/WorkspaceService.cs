/*
 * Keeps the proxyless tunnel in step with the setting: each time the setting or the proxy's state
 * is published, ProxylessTunnelManager.SyncAsync is called with the setting's proxyless values and
 * the proxy's first bound endpoint as the SOCKS5 endpoint (no endpoint while the proxy is not
 * bound, which stops the tunnel). While the tunnel runs, the proxy's upstream host names are solved
 * by a PhysicalDnsSolver on the uplink's DNS servers, found before the tunnel rewrites the system's
 * DNS settings; otherwise by the system resolver.
 */
using System.Net;
using System.Reactive.Linq;
using Draretix.Clients;
using Draretix.Desktop.Services.Models;
using Draretix.Interop.Tun2socks.Cli;
using Draretix.Net.Tun2socks.Platform;
using Draretix.Net.Tun2socks.Platform.Linux;
using Draretix.Net.Tun2socks.Platform.Macos;
using Draretix.Net.Tun2socks.Platform.Windows;
using Draretix.Utils.ProcessTracking;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Draretix.Desktop.Services.Tunneling;

/// <summary>
/// Starts and stops the proxyless tunnel as the workspace's setting asks, once the proxy is bound. It runs from its
/// construction, i.e. as soon as the proxy engine asks for its DNS solver.
/// </summary>
public sealed class WorkspaceService : IDnsSolver, IDisposable
{
    private readonly ProxylessTunnelManager _tunnelManager;
    private readonly ILogger<WorkspaceService> _logger;
    /// <summary>
    /// One sync at a time, so the uplink is never read while another sync is starting the tunnel.
    /// </summary>
    private readonly SemaphoreSlim _syncGate = new(1, 1);

    private readonly IDisposable _subscription;
    private volatile PhysicalDnsSolver? _physicalDnsSolver;

    public WorkspaceService(
        ProxylessTunnelManager tunnelManager,
        IObservable<DraretixSettingsHolder> settings,
        IObservable<ProxyState> proxyStates,
        ILogger<WorkspaceService> logger)
    {
        _tunnelManager = tunnelManager;
        _logger = logger;

        // Syncs once both the setting and the proxy's state are known, then on each change of either. A sync starts
        // on the publishing thread; later overlapping ones wait their turn. The tunnel itself is stopped when the
        // manager is disposed.
        _subscription = settings
            .CombineLatest(proxyStates, (setting, proxyState) => (setting, proxyState))
            .Subscribe(next => _ = SyncAsync(next.setting, next.proxyState));
    }

    private async Task SyncAsync(DraretixSettingsHolder setting, ProxyState proxyState)
    {
        await _syncGate.WaitAsync().ConfigureAwait(false);

        try
        {
            var endpoint = GetSocks5Endpoint(proxyState);
            var enabled = setting.ProxylessCapture && endpoint is not null;

            // The uplink is read while no tunnel runs: once it does, the system's DNS points into it.
            if (enabled && !_tunnelManager.Active)
                _physicalDnsSolver = CreatePhysicalDnsSolver();

            var (bypassV4, bypassV6) = BypassListParser.Parse(setting.ProxylessBypass);

            await _tunnelManager.SyncAsync(
                enabled,
                endpoint,
                hijackIpv6: setting.ProxylessCaptureIpv6,
                bypassV4: bypassV4,
                bypassV6: bypassV6,
                processAllowlist: ProcessAllowlistParser.Parse(setting.ProxylessProcessAllowlist),
                traffic: new TunnelTrafficOptions
                {
                    UnsniffedPolicy = setting.ProxylessUnsniffedPolicy,
                    BlockQuic = setting.ProxylessBlockQuic,
                    CaptureHardcodedDns = setting.ProxylessCaptureHardcodedDns
                }).ConfigureAwait(false);

            if (!_tunnelManager.Active)
                _physicalDnsSolver = null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Proxyless tunnel sync failed");
        }
        finally
        {
            _syncGate.Release();
        }
    }

    /// <summary>
    /// The proxy's first bound endpoint; an any-address bind is reached on loopback.
    /// </summary>
    private static IPEndPoint? GetSocks5Endpoint(ProxyState proxyState)
    {
        if (proxyState.OnError || proxyState.BoundConnections.Count == 0
                               || !IPAddress.TryParse(proxyState.BoundConnections[0].Address, out var address))
            return null;

        if (address.Equals(IPAddress.Any))
            address = IPAddress.Loopback;
        else if (address.Equals(IPAddress.IPv6Any))
            address = IPAddress.IPv6Loopback;

        return new IPEndPoint(address, proxyState.BoundConnections[0].Port);
    }

    private PhysicalDnsSolver? CreatePhysicalDnsSolver()
    {
        try
        {
            PhysicalUplink uplink = OperatingSystem.IsWindows() ? WindowsTunnel.DiscoverUplink()
                : OperatingSystem.IsLinux() ? LinuxTunnel.DiscoverUplink()
                : MacosTunnel.DiscoverUplink();

            return new PhysicalDnsSolver(uplink.DnsServers, uplink.Protect);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "No physical uplink found: upstream names are solved by the system resolver");
            return null;
        }
    }

    public async Task<IPAddress> SolveDns(string hostName)
    {
        if (_physicalDnsSolver is { } solver && _tunnelManager.Active)
            return await solver.SolveDns(hostName).ConfigureAwait(false);

        return (await Dns.GetHostAddressesAsync(hostName).ConfigureAwait(false)).First();
    }

    public void Dispose() => _subscription.Dispose();
}

public static class ProxylessCaptureServiceCollectionExtensions
{
    /// <summary>
    /// Registers the proxyless tunnel, its state, the process resolver fed by the tunnel's origin
    /// reports and the DNS solver of the proxy's upstream names.
    /// </summary>
    public static IServiceCollection AddProxylessCapture(this IServiceCollection services)
    {
        services.AddSingleton(_ => new TunnelProcessInfoResolver());
        services.AddSingleton<IProcessInfoResolver>(s => s.GetRequiredService<TunnelProcessInfoResolver>());
        services.AddSingleton<ProxylessTunnelManager>();
        services.AddSingleton(s => s.GetRequiredService<ProxylessTunnelManager>().ProvidedObservable);
        services.AddSingleton<WorkspaceService>();
        services.AddSingleton<IDnsSolver>(s => s.GetRequiredService<WorkspaceService>());

        return services;
    }
}
