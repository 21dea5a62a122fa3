/*
 * Declares libc bindings and kernel constants for opening a TUN device, moving packets through its
 * descriptor with read, write and poll, and reading or changing Linux capabilities. Both
 * capability helpers query the calling process with capget using the version-3 header, which fills
 * two 32-bit CapData entries covering capabilities 0–63. TryMakeCapabilitiesAmbient calls capset
 * before any prctl, because the kernel only raises an ambient capability that is already in both
 * the permitted and inheritable sets.
 */
#pragma warning disable CA1401 // P/Invokes should not be visible

using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Draretix.Net.Tun2socks.Platform.Linux;

[SupportedOSPlatform("linux")]
internal static partial class LinuxNative
{
    public const int O_RDWR = 0x0002;
    /// <summary>
    /// ioctl request that binds the opened descriptor to a named TUN/TAP interface; IFF_TUN selects
    /// IP-level packets, and IFF_NO_PI drops the 4-byte packet-information prefix so reads and
    /// writes carry bare IP packets.
    /// </summary>
    public const ulong TUNSETIFF = 0x400454CA;
    public const short IFF_TUN = 0x0001;
    public const short IFF_NO_PI = 0x1000;
    public const short POLLIN = 0x0001;

    public const int CAP_NET_ADMIN = 12;
    public const int CAP_NET_RAW = 13;

    /// <summary>
    /// With this header version, capget and capset exchange two CapData entries: the first covers
    /// capabilities 0–31 and the second covers 32–63. The buffer passed must therefore hold two
    /// elements.
    /// </summary>
    private const uint LinuxCapabilityVersion3 = 0x20080522;
    private const int PR_CAP_AMBIENT = 47;
    private const int PR_CAP_AMBIENT_RAISE = 2;

    [LibraryImport("libc", EntryPoint = "open", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
    public static partial int Open(string path, int flags);

    [LibraryImport("libc", EntryPoint = "close", SetLastError = true)]
    public static partial int Close(int fd);

    [LibraryImport("libc", EntryPoint = "ioctl", SetLastError = true)]
    public static partial int Ioctl(
        int fd,
        ulong request,
        ref Ifreq ifr);

    [LibraryImport("libc", EntryPoint = "read", SetLastError = true)]
    public static unsafe partial nint Read(
        int fd,
        byte* buffer,
        nuint count);

    [LibraryImport("libc", EntryPoint = "write", SetLastError = true)]
    public static unsafe partial nint Write(
        int fd,
        byte* buffer,
        nuint count);

    [LibraryImport("libc", EntryPoint = "poll", SetLastError = true)]
    public static partial int Poll(
        ref Pollfd fds,
        nuint nfds,
        int timeout);

    [LibraryImport("libc", EntryPoint = "geteuid")]
    public static partial uint Geteuid();

    [LibraryImport("libc", EntryPoint = "capget", SetLastError = true)]
    public static unsafe partial int CapGet(
        ref CapHeader header,
        CapData* data);

    [LibraryImport("libc", EntryPoint = "capset", SetLastError = true)]
    public static unsafe partial int CapSet(
        ref CapHeader header,
        CapData* data);

    [LibraryImport("libc", EntryPoint = "prctl", SetLastError = true)]
    public static partial int Prctl(
        int option,
        ulong arg2,
        ulong arg3,
        ulong arg4,
        ulong arg5);

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct Ifreq
    {
        /// <summary>
        /// Interface name, NUL-terminated within 16 bytes (the kernel's IFNAMSIZ). The padding
        /// brings the struct to the 40-byte size of struct ifreq.
        /// </summary>
        public fixed byte Name[16];
        public short Flags;
        public fixed byte Padding[22];
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Pollfd
    {
        public int Fd;
        public short Events;
        public short Revents;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CapHeader
    {
        public uint Version;
        public int Pid;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CapData
    {
        public uint Effective;
        public uint Permitted;
        public uint Inheritable;
    }

    /// <summary>
    /// Reports whether the calling process holds a capability in its effective set. A failed
    /// capget, or a capability number of 64 or more, yields false rather than an error.
    /// </summary>
    public static unsafe bool HasEffectiveCapability(int capability)
    {
        // Pid zero makes capget act on the calling process.
        CapHeader header = new()
        {
            Version = LinuxCapabilityVersion3,
            Pid = 0
        };

        CapData* data = stackalloc CapData[2];

        if (CapGet(ref header, data) != 0)
        {
            return false;
        }

        // Example: CAP_NET_ADMIN (12) gives index 12 >> 5 = 0 and mask 1 << 12 = 0x1000, tested
        // against data[0]. CAP_NET_RAW (13) gives mask 0x2000 in the same word.
        int index = capability >> 5;
        uint mask = unchecked(1u << (capability & 31));

        return index switch
        {
            0 => (data[0].Effective & mask) != 0,
            1 => (data[1].Effective & mask) != 0,
            _ => false
        };
    }

    /// <summary>
    /// Adds each capability to the inheritable set, writes the sets back, then raises each one in
    /// the ambient set. Returns false if capget, capset or any prctl call fails, but after a prctl
    /// failure it still tries the remaining capabilities. Numbers of 64 or more are skipped in the
    /// inheritable step.
    /// </summary>
    public static unsafe bool TryMakeCapabilitiesAmbient(
        params int[] capabilities)
    {
        CapHeader header = new()
        {
            Version = LinuxCapabilityVersion3,
            Pid = 0
        };

        CapData* data = stackalloc CapData[2];

        if (CapGet(ref header, data) != 0)
        {
            return false;
        }

        foreach (int capability in capabilities)
        {
            int index = capability >> 5;
            uint mask = unchecked(1u << (capability & 31));

            if (index == 0)
            {
                // Only inheritable bits change. Effective and permitted stay as capget returned
                // them, so capset writes them back unchanged.
                data[0].Inheritable |= mask;
            }
            else if (index == 1)
            {
                data[1].Inheritable |= mask;
            }
        }

        // capset must run before prctl, since an ambient raise is refused for any capability
        // missing from the permitted or inheritable set.
        if (CapSet(ref header, data) != 0)
        {
            return false;
        }

        bool ok = true;

        foreach (int capability in capabilities)
        {
            if (Prctl(
                    PR_CAP_AMBIENT,
                    PR_CAP_AMBIENT_RAISE,
                    (ulong)capability,
                    0,
                    0) != 0)
            {
                ok = false;
            }
        }

        return ok;
    }
}
