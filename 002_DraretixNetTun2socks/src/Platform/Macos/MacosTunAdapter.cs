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

    /// <summary>
    /// Opens a utun through the kernel control socket. <paramref name="name"/> "utunN" asks for that
    /// unit; anything else (e.g. "utun") lets the kernel pick the next free one.
    /// </summary>
    public static unsafe MacosTunAdapter Create(string name, int mtu)
    {
        var fd = MacosNative.Socket(MacosNative.PF_SYSTEM, MacosNative.SOCK_DGRAM, MacosNative.SYSPROTO_CONTROL);
        if (fd < 0)
            throw new System.IO.IOException($"socket(PF_SYSTEM) failed (errno={Marshal.GetLastPInvokeError()}).");

        try
        {
            var info = new MacosNative.CtlInfo();
            System.Text.Encoding.ASCII.GetBytes(MacosNative.UtunControlName).CopyTo(new Span<byte>(info.CtlName, 96));
            if (MacosNative.Ioctl(fd, MacosNative.CTLIOCGINFO, ref info) < 0)
                throw new System.IO.IOException($"ioctl(CTLIOCGINFO) failed (errno={Marshal.GetLastPInvokeError()}).");

            // sc_unit is the utun number plus one; 0 lets the kernel choose.
            uint unit = 0;
            if (name.StartsWith("utun", StringComparison.Ordinal) && uint.TryParse(name.AsSpan(4), out var n))
                unit = n + 1;

            var address = new MacosNative.SockaddrCtl
            {
                Len = (byte)sizeof(MacosNative.SockaddrCtl),
                Family = MacosNative.AF_SYSTEM,
                SysAddr = MacosNative.AF_SYS_CONTROL,
                Id = info.CtlId,
                Unit = unit,
            };
            if (MacosNative.Connect(fd, address, (uint)sizeof(MacosNative.SockaddrCtl)) < 0)
                throw new System.IO.IOException($"connect(utun) failed (errno={Marshal.GetLastPInvokeError()}).");

            return new MacosTunAdapter(fd, ReadInterfaceName(fd), mtu);
        }
        catch
        {
            MacosNative.Close(fd);
            throw;
        }
    }

    private static unsafe string ReadInterfaceName(int fd)
    {
        // This is a 64-byte buffer, comfortably larger than an interface name such as "utun3" plus
        // its NUL.
        Span<byte> buffer = stackalloc byte[64];
        var length = (uint)buffer.Length;

        fixed (byte* p = &buffer.GetPinnableReference())
        {
            if (MacosNative.Getsockopt(fd, MacosNative.SYSPROTO_CONTROL, 2, p, ref length) < 0)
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
