using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Draretix.Net.Tun2socks.Platform.Macos;

/// <summary>
/// Owns a utun: the kernel control fd plus the packet channel.
/// </summary>
[SupportedOSPlatform("macos")]
internal sealed class MacosTunAdapter : IDisposable
{
    /// <summary>
    /// This is -1 once Dispose has closed it, which makes a second Dispose skip the close.
    /// </summary>
    private int _fd;

    public string InterfaceName { get; }

    public MacosTunIpPacketChannel Channel { get; }

    private MacosTunAdapter(int fd, string interfaceName, int mtu)
    {
        _fd = fd;
        InterfaceName = interfaceName;
        // The channel is given the raw fd without owning it. Dispose shuts the channel down before
        // the fd is closed under it.
        Channel = new MacosTunIpPacketChannel(fd, mtu);
    }

    private static unsafe string ReadInterfaceName(int fd)
    {
        // This is a 64-byte buffer, comfortably larger than an interface name such as "utun3" plus
        // its NUL.
        Span<byte> buffer = stackalloc byte[64];
        var length = (uint)buffer.Length;

        fixed (byte* p = &buffer.GetPinnableReference())
        {
            if (MacosNative.Getsockopt(fd, 2, 2, p, ref length) < 0)
                throw new System.IO.IOException(
                    $"getsockopt(UTUN_OPT_IFNAME) failed (errno={Marshal.GetLastWin32Error()}).");
        }

        // The optlen includes the trailing NUL; trim it and any padding.
        var valid = (int)Math.Min(length, (uint)buffer.Length);
        var nul = buffer[..valid].IndexOf((byte)0);
        if (nul >= 0)
            valid = nul;

        return System.Text.Encoding.ASCII.GetString(buffer[..valid]);
    }

    public void Dispose()
    {
        Channel.Dispose();

        if (_fd >= 0)
        {
            MacosNative.Close(_fd);
            _fd = -1;
        }
    }
}
