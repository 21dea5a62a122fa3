#pragma warning disable CA1401 // P/Invokes should not be visible

using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Draretix.Net.Tun2socks.Platform.Macos;

/// <summary>libc calls for the utun device (kernel control socket) on macOS.</summary>
[SupportedOSPlatform("macos")]
internal static partial class MacosNative
{
    public const int PF_SYSTEM = 32;
    public const int AF_SYSTEM = 32;
    public const int AF_SYS_CONTROL = 2;
    public const int SOCK_DGRAM = 2;
    public const int SYSPROTO_CONTROL = 2;
    /// <summary>_IOWR('N', 3, struct ctl_info): 100-byte ctl_info.</summary>
    public const ulong CTLIOCGINFO = 0xC0644E03;
    public const string UtunControlName = "com.apple.net.utun_control";
    public const int AF_INET = 2;
    public const int AF_INET6 = 30;

    [LibraryImport("libc", EntryPoint = "socket", SetLastError = true)]
    public static partial int Socket(int domain, int type, int protocol);

    /// <summary>
    /// ioctl(2) is variadic. On Apple arm64 a variadic argument is passed on the stack, elsewhere in the
    /// third argument register: the pointer is passed in both places (six padding words push the last
    /// argument past the eight argument registers), so one declaration fits both.
    /// </summary>
    public static unsafe int Ioctl(int fd, ulong request, ref CtlInfo info)
    {
        fixed (CtlInfo* p = &info)
            return IoctlVariadic(fd, request, p, 0, 0, 0, 0, 0, p);
    }

    [LibraryImport("libc", EntryPoint = "ioctl", SetLastError = true)]
    private static unsafe partial int IoctlVariadic(int fd, ulong request, CtlInfo* argument,
        nint pad3, nint pad4, nint pad5, nint pad6, nint pad7, CtlInfo* stackArgument);

    [LibraryImport("libc", EntryPoint = "connect", SetLastError = true)]
    public static partial int Connect(int fd, in SockaddrCtl address, uint addressLength);

    [LibraryImport("libc", EntryPoint = "getsockopt", SetLastError = true)]
    public static unsafe partial int Getsockopt(int fd, int level, int option, byte* value, ref uint length);

    [LibraryImport("libc", EntryPoint = "close", SetLastError = true)]
    public static partial int Close(int fd);

    [LibraryImport("libc", EntryPoint = "poll", SetLastError = true)]
    public static partial int Poll(ref Pollfd fds, uint count, int timeoutMs);

    [LibraryImport("libc", EntryPoint = "read", SetLastError = true)]
    public static unsafe partial nint Read(int fd, byte* buffer, nuint count);

    [LibraryImport("libc", EntryPoint = "write", SetLastError = true)]
    public static unsafe partial nint Write(int fd, byte* buffer, nuint count);

    [LibraryImport("libc", EntryPoint = "geteuid")]
    public static partial uint Geteuid();

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct CtlInfo
    {
        public uint CtlId;
        public fixed byte CtlName[96];
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct SockaddrCtl
    {
        public byte Len;
        public byte Family;
        public ushort SysAddr;
        public uint Id;
        public uint Unit;
        public fixed uint Reserved[5];
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Pollfd
    {
        public int Fd;
        public short Events;
        public short Revents;
    }
}
