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

    /// <summary>
    /// Opens <c>/dev/net/tun</c> and attaches it to a TUN interface (no packet-info header) named
    /// <paramref name="name"/>; the kernel may pick another name (e.g. for a "%d" pattern).
    /// </summary>
    public static unsafe LinuxTunAdapter Create(string name, int mtu)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);

        var fd = LinuxNative.Open("/dev/net/tun", LinuxNative.O_RDWR);
        if (fd < 0)
            throw new System.IO.IOException($"open(/dev/net/tun) failed (errno={System.Runtime.InteropServices.Marshal.GetLastPInvokeError()}).");

        try
        {
            var ifr = new LinuxNative.Ifreq { Flags = (short)(LinuxNative.IFF_TUN | LinuxNative.IFF_NO_PI) };
            var nameBytes = System.Text.Encoding.ASCII.GetBytes(name);
            // IFNAMSIZ is 16 including the NUL.
            if (nameBytes.Length > 15)
                throw new ArgumentException("Interface name longer than 15 bytes.", nameof(name));
            nameBytes.CopyTo(new Span<byte>(ifr.Name, 16));

            if (LinuxNative.Ioctl(fd, LinuxNative.TUNSETIFF, ref ifr) < 0)
                throw new System.IO.IOException($"ioctl(TUNSETIFF) failed (errno={System.Runtime.InteropServices.Marshal.GetLastPInvokeError()}).");

            var chosen = new ReadOnlySpan<byte>(ifr.Name, 16);
            var nul = chosen.IndexOf((byte)0);
            var interfaceName = System.Text.Encoding.ASCII.GetString(nul >= 0 ? chosen[..nul] : chosen);

            return new LinuxTunAdapter(fd, interfaceName, mtu);
        }
        catch
        {
            LinuxNative.Close(fd);
            throw;
        }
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
