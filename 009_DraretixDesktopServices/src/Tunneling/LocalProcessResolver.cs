using System.Collections.Concurrent;
using System.Buffers;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using Draretix.Utils.ProcessTracking;

namespace Draretix.Desktop.Services.Tunneling;

// Resolves which local process initiated a connection by looking up its source
// endpoint in the operating system's TCP connection table.
//
// Port-keyed (not full endpoint keyed) on purpose: a TCP session's source endpoint
// can differ from the connection table entry's local address, so a strict 4-tuple
// match would miss. Each client process connects from its own ephemeral port, so
// matching the owning connection by local port alone is sufficient. The cache is
// deliberately short-lived (one second): it absorbs the burst of parallel connection
// setups a page load produces.
internal sealed class LocalProcessResolver : ILocalProcessResolver
{
    /// <summary>
    /// The key includes the family, so IPv4 and IPv6 entries on the same port are cached apart.
    /// </summary>
    private readonly ConcurrentDictionary<(AddressFamily, int Port), CacheEntry> _byPort = new();

    private const long PortCacheTtlMs = 1000;

    public ProcessInfo? Resolve(IPEndPoint endpoint)
    {
        // Port zero or below cannot identify a connection.
        if (endpoint.Port <= 0)
            return null;

        var family = endpoint.AddressFamily == AddressFamily.InterNetworkV6 && endpoint.Address.IsIPv4MappedToIPv6
            ? AddressFamily.InterNetwork
            : endpoint.AddressFamily;

        return family switch
        {
            AddressFamily.InterNetwork or AddressFamily.InterNetworkV6 => Lookup(family, endpoint.Port),
            _ => null
        };
    }

    private ProcessInfo? Lookup(AddressFamily family, int port)
    {
        var key = (family, port);
        if (_byPort.TryGetValue(key, out var cached)
            && Environment.TickCount64 - cached.StampMs < PortCacheTtlMs)
        {
            return cached.Info;
        }

        var info = OperatingSystem.IsWindows()
            ? WindowsLookup(family, port)
            : ProcessTracker.Instance.GetProcessInfo(port);

        // Null results are cached too, so a miss is not retried for a second. Concurrent misses
        // may each query the table, and the last write wins.
        _byPort[key] = new CacheEntry(info, Environment.TickCount64);
        return info;
    }

    // Windows: query the TCP connection table (GetExtendedTcpTable, PID-extended) for
    // the connection matching this port, then resolve that PID's executable path.
    [SupportedOSPlatform("windows")]
    private static ProcessInfo? WindowsLookup(AddressFamily family, int port)
    {
        var pid = WindowsFindPid(family, port);
        return pid is null
            ? null
            : new ProcessInfo(pid.Value, WindowsQueryProcessPath(pid.Value), null);
    }

    [SupportedOSPlatform("windows")]
    private static int? WindowsFindPid(AddressFamily family, int port)
    {
        var af = family == AddressFamily.InterNetworkV6 ? NativeMethods.AfInet6 : NativeMethods.AfInet;

        int size = 0;
        // With a null buffer, this call only reports the required size in size.
        // ErrorInsufficientBuffer is the expected status here.
        int status = NativeMethods.GetExtendedTcpTable(IntPtr.Zero, ref size, false, af, /* TCP_TABLE_OWNER_PID_CONNECTIONS */ 5, 0);
        if (status != NativeMethods.ErrorInsufficientBuffer && status != NativeMethods.NoError)
            return null;
        if (size <= 0)
            return null;

        var buffer = ArrayPool<byte>.Shared.Rent(size);
        try
        {
            // Pinned so the GC cannot move the array while native code writes into it.
            var pin = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            try
            {
                // If the table grew since the size query, this call fails and the lookup yields
                // null. Size is updated to the bytes actually written.
                status = NativeMethods.GetExtendedTcpTable(pin.AddrOfPinnedObject(), ref size, false, af, 5, 0);
                if (status != NativeMethods.NoError)
                    return null;

                // The rented array may be longer than size, so the span is cut to size to keep
                // leftover pooled bytes out of the scan.
                return FindPidInTable(buffer.AsSpan(0, size), family, port);
            }
            finally
            {
                pin.Free();
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    private static int? FindPidInTable(ReadOnlySpan<byte> table, AddressFamily family, int port)
    {
        const int headerLength = 4; // DWORD dwNumEntries at offset 0; rows follow (DWORD-aligned).
        if (table.Length < headerLength)
            return null;

        int count = MemoryMarshal.Read<int>(table);
        if (count <= 0)
            return null;

        bool ipv6 = family == AddressFamily.InterNetworkV6;
        int rowSize = ipv6 ? NativeMethods.Ipv6RowSize : NativeMethods.Ipv4RowSize;
        int localPortOffset = ipv6 ? NativeMethods.Ipv6LocalPortOffset : NativeMethods.Ipv4LocalPortOffset;
        int pidOffset = ipv6 ? NativeMethods.Ipv6PidOffset : NativeMethods.Ipv4PidOffset;

        var rows = table.Slice(headerLength);
        for (int i = 0; i < count; i++)
        {
            int rowStart = i * rowSize;
            // Stops early if the header count claims more rows than the buffer holds.
            if (rowStart + rowSize > rows.Length)
                break;

            var row = rows.Slice(rowStart, rowSize);

            // dwLocalPort is in network byte order (big-endian); swap to a host-order int.
            int localPort = NetworkToHostPort(MemoryMarshal.Read<int>(row.Slice(localPortOffset, 4)));
            if (localPort != port)
                continue;

            // The first row with a matching local port wins.
            return MemoryMarshal.Read<int>(row.Slice(pidOffset, 4));
        }

        return null;
    }

    [SupportedOSPlatform("windows")]
    private static string? WindowsQueryProcessPath(int pid)
    {
        var process = NativeMethods.OpenProcess(NativeMethods.ProcessQueryLimitedInformation, false, pid);
        if (process == IntPtr.Zero)
            return null;

        try
        {
            // Size is in characters, in and out. A longer path makes the call fail and yields
            // null.
            var buffer = new StringBuilder(NativeMethods.MaxPath);
            var size = NativeMethods.MaxPath;
            return NativeMethods.QueryFullProcessImageName(process, 0, buffer, ref size)
                ? buffer.ToString()
                : null;
        }
        finally
        {
            NativeMethods.CloseHandle(process);
        }
    }

    // dwLocalPort is stored big-endian; swap to a conventional host-order port number.
    private static int NetworkToHostPort(int networkPort)
    {
        // Only the low 16 bits carry the port. Port 443 is stored as bytes 01 BB, read
        // little-endian as 0xBB01, and swapping gives 0x01BB, which is 443.
        var unsigned = unchecked((ushort)networkPort);
        return (ushort)((unsigned >> 8) | (unsigned << 8));
    }

    private static class NativeMethods
    {
        public const int NoError = 0;
        public const int ErrorInsufficientBuffer = 122;

        public const int AfInet = 2;
        public const int AfInet6 = 23;

        // Offsets within the row structs MIB_TCP{6}ROW_OWNER_PID.
        public const int Ipv4RowSize = 24;
        public const int Ipv4LocalPortOffset = 8;
        public const int Ipv4PidOffset = 20;

        public const int Ipv6RowSize = 56;
        public const int Ipv6LocalPortOffset = 20;
        public const int Ipv6PidOffset = 52;

        public const int ProcessQueryLimitedInformation = 0x1000;
        public const int MaxPath = 1024;

        [DllImport("iphlpapi.dll", SetLastError = true)]
        internal static extern int GetExtendedTcpTable(
            IntPtr pTcpTable, ref int pdwSize, bool bOrder, int ulAf, int tableClass, int reserved);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern IntPtr OpenProcess(int dwDesiredAccess, bool bInheritHandle, int dwProcessId);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool CloseHandle(IntPtr hObject);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern bool QueryFullProcessImageName(IntPtr hProcess, int dwFlags, StringBuilder lpExeName,
            ref int lpdwSize);
    }

    private readonly record struct CacheEntry(ProcessInfo? Info, long StampMs);
}
