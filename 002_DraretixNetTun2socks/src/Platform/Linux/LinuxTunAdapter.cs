using System;
using Microsoft.Extensions.Logging;

namespace Draretix.Net.Tun2socks.Platform.Linux;

/// <summary>
/// A Linux TUN device: the tun fd plus its packet channel. The kernel interface is
/// configured by <see cref="LinuxNetworkConfigurator"/>.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
internal sealed class LinuxTunAdapter : IDisposable
{
    private int _fd;
    
    /// <summary>The kernel interface name.</summary>
    public string InterfaceName { get; }

    public LinuxTunIpPacketChannel Channel { get; }

    private LinuxTunAdapter(int fd, string interfaceName, int mtu)
    {
        _fd = fd;
        InterfaceName = interfaceName;
        Channel = new LinuxTunIpPacketChannel(fd, mtu);
    }

    public void Dispose()
    {
        // The channel is disposed before the fd it reads is closed.
        Channel.Dispose();

        // Setting the fd to -1 afterwards makes a second Dispose skip the close.
        if (_fd >= 0)
        {
            LinuxNative.Close(_fd);
            _fd = -1;
        }
    }
}
