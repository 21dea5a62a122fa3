using System.Diagnostics;
using System.Globalization;
using System.Net;
using Draretix.Net.Tun2socks;

namespace Draretix.Interop.Tun2socks.Cli;

/// <summary>
/// Per-process routing: a flow goes through the proxy when the process that opened it is on the
/// allowlist, and leaves directly otherwise. The owner is found from the flow's origin port
/// (ETW connect events on Windows, /proc on Linux, lsof on macOS).
/// </summary>
internal sealed class ProcessRouter : IDisposable
{
    private readonly HashSet<string> _allowlist = new(StringComparer.Ordinal);
    private WindowsConnectionTracker? _windowsTracker;

    /// <param name="allowlist">Executable names, lower-case, without directory or ".exe".</param>
    public ProcessRouter(string[] allowlist)
    {
        foreach (var entry in allowlist)
        {
            var name = NormalizeName(entry);

            if (name.Length != 0)
                _allowlist.Add(name);
        }
    }

    public bool HasAllowlist => _allowlist.Count != 0;

    public void Start()
    {
        if (OperatingSystem.IsWindows())
        {
            var tracker = new WindowsConnectionTracker();

            // Without the ETW session no owner is known, so every flow leaves directly.
            if (tracker.TryStart())
                _windowsTracker = tracker;
            else
                tracker.Dispose();
        }
    }

    public FlowRoute Decide(TunnelFlowContext context)
    {
        var imagePath = ResolveImagePath(context.Origin);

        return imagePath != null && _allowlist.Contains(NormalizeName(imagePath))
            ? FlowRoute.Proxy
            : FlowRoute.Direct;
    }

    public void Dispose()
    {
        _windowsTracker?.Dispose();
        _windowsTracker = null;
    }

    private static string NormalizeName(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return string.Empty;

        var name = Path.GetFileName(raw.Trim().Replace('\\', '/'));

        if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            name = name[..^4];

        return name.ToLowerInvariant();
    }

    private string? ResolveImagePath(IPEndPoint origin)
    {
        try
        {
            if (OperatingSystem.IsWindows())
                return _windowsTracker != null && _windowsTracker.TryResolveImagePath(origin.Port, out var path)
                    ? path
                    : null;

            if (OperatingSystem.IsLinux())
                return ResolveLinux(origin);

            if (OperatingSystem.IsMacOS())
                return ResolveMacos(origin);
        }
        catch
        {
            // Owner gone or not visible.
        }

        return null;
    }

    /// <summary>/proc/net/tcp{,6} gives the socket inode of the origin endpoint; the process holding
    /// that inode among its fds owns the flow.</summary>
    private static string? ResolveLinux(IPEndPoint origin)
    {
        var address = origin.Address.IsIPv4MappedToIPv6 ? origin.Address.MapToIPv4() : origin.Address;
        var inode = FindSocketInode("/proc/net/tcp", address, origin.Port)
                    ?? FindSocketInode("/proc/net/tcp6", address, origin.Port);

        if (inode is null or "0")
            return null;

        var target = "socket:[" + inode + "]";

        foreach (var processDirectory in Directory.EnumerateDirectories("/proc"))
        {
            var pid = Path.GetFileName(processDirectory);

            if (pid.Length == 0 || !char.IsAsciiDigit(pid[0]))
                continue;

            try
            {
                foreach (var fd in Directory.EnumerateFileSystemEntries(Path.Combine(processDirectory, "fd")))
                {
                    if (new FileInfo(fd).LinkTarget == target)
                        return new FileInfo(Path.Combine(processDirectory, "exe")).LinkTarget;
                }
            }
            catch
            {
                // Process gone or not ours to read.
            }
        }

        return null;
    }

    private static string? FindSocketInode(string table, IPAddress address, int port)
    {
        if (!File.Exists(table))
            return null;

        // "sl local_address rem_address st ... uid timeout inode": the local address is hex in host
        // byte order (32-bit words for IPv6), a colon, then the port in hex.
        foreach (var line in File.ReadLines(table).Skip(1))
        {
            var fields = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);

            if (fields.Length < 10)
                continue;

            var local = fields[1].Split(':');

            if (local.Length != 2
                || !int.TryParse(local[1], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var localPort)
                || localPort != port)
                continue;

            var localAddress = ParseProcAddress(local[0]);

            if (localAddress != null && localAddress.IsIPv4MappedToIPv6)
                localAddress = localAddress.MapToIPv4();

            // A socket in TIME_WAIT on the same endpoint has no owner (inode 0): look on.
            if (address.Equals(localAddress) && fields[9] != "0")
                return fields[9];
        }

        return null;
    }

    private static IPAddress? ParseProcAddress(string hex)
    {
        if (hex.Length != 8 && hex.Length != 32)
            return null;

        var bytes = new byte[hex.Length / 2];

        for (var word = 0; word < hex.Length / 8; word++)
        {
            var value = uint.Parse(hex.AsSpan(word * 8, 8), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            BitConverter.TryWriteBytes(bytes.AsSpan(word * 4, 4), value);
        }

        return new IPAddress(bytes);
    }

    private static string? ResolveMacos(IPEndPoint origin)
    {
        var ownPid = Environment.ProcessId;

        foreach (var pid in RunLines("lsof", $"-nP -t -iTCP@{FormatHost(origin.Address)}:{origin.Port}"))
        {
            if (int.TryParse(pid, out var id) && id != ownPid)
                return RunLines("ps", $"-o comm= -p {id}").FirstOrDefault();
        }

        return null;
    }

    private static string FormatHost(IPAddress address) =>
        address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? $"[{address}]" : address.ToString();

    private static IEnumerable<string> RunLines(string file, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(file, arguments)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        });

        if (process == null)
            return [];

        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit(2000);

        return output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }
}
