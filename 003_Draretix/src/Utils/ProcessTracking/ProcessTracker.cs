/*
 * Maps a local TCP port to the process holding it, choosing a lookup by operating system and
 * returning null on any other platform. On Linux it gathers socket inodes for the port from the
 * kernel's TCP tables, then scans each process's open descriptors for a link to one of them. On
 * macOS it runs lsof and reads its field output. I/O, permission and process-start failures of the
 * listed kinds end in null rather than an exception.
 */
using System.Diagnostics;
using System.Globalization;

namespace Draretix.Utils.ProcessTracking;

/// <summary>
/// Finds the process owning a local TCP port on Linux (/proc) and macOS (lsof). Windows callers use
/// the connection table instead.
/// </summary>
public class ProcessTracker
{
    public static ProcessTracker Instance { get; } = new();

    public ProcessInfo? GetProcessInfo(int port)
    {
        try {
            if (OperatingSystem.IsLinux())
                return LinuxLookup(port);

            if (OperatingSystem.IsMacOS())
                return MacLookup(port);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException
                                       or System.ComponentModel.Win32Exception) {
        }

        return null;
    }

    private static ProcessInfo? LinuxLookup(int port)
    {
        var inodes = new HashSet<string>();

        foreach (var table in new[] { "/proc/net/tcp", "/proc/net/tcp6" }) {
            if (!File.Exists(table))
                continue;

            // Columns: sl local_address rem_address st tx:rx tr:when retrnsmt uid timeout inode
            foreach (var line in File.ReadLines(table).Skip(1)) {
                var columns = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);

                if (columns.Length < 10)
                    continue;

                var local = columns[1];
                var colon = local.LastIndexOf(':');

                // The port is the hex field after the last colon, so "0100007F:1F90" gives 8080
                // whatever address form comes before it.
                if (colon < 0 || !int.TryParse(local.AsSpan(colon + 1), NumberStyles.HexNumber, null, out var localPort))
                    continue;

                // Inode 0 is skipped; the rest are stored as "socket:[inode]", the form an fd link
                // target takes, so they match directly.
                if (localPort == port && columns[9] != "0")
                    inodes.Add("socket:[" + columns[9] + "]");
            }
        }

        if (inodes.Count == 0)
            return null;

        foreach (var processDirectory in Directory.EnumerateDirectories("/proc")) {
            if (!int.TryParse(Path.GetFileName(processDirectory), out var pid))
                continue;

            try {
                foreach (var fd in Directory.EnumerateFileSystemEntries(Path.Combine(processDirectory, "fd"))) {
                    // The first process found with any matching socket wins, so a port held by
                    // several processes yields only the first in enumeration order.
                    var target = new FileInfo(fd).LinkTarget;

                    if (target != null && inodes.Contains(target))
                        return new ProcessInfo(pid, new FileInfo(Path.Combine(processDirectory, "exe")).LinkTarget, null);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
                // A process that ended or that is not ours to inspect.
            }
        }

        return null;
    }

    private static ProcessInfo? MacLookup(int port)
    {
        using var process = Process.Start(new ProcessStartInfo("lsof", $"-nP -iTCP:{port} -sTCP:ESTABLISHED -Fpn")
        {
            RedirectStandardOutput = true,
            UseShellExecute = false
        });

        if (process == null)
            return null;

        var output = process.StandardOutput.ReadToEnd();
        // The output is read to its end before waiting, so a full pipe cannot block lsof; the
        // two-second wait's result is ignored.
        process.WaitForExit(2000);

        // -F output: one field a line, "p<pid>" then "n<local>-><remote>" lines for its sockets.
        int? pid = null;

        foreach (var line in output.Split('\n')) {
            if (line.StartsWith('p') && int.TryParse(line.AsSpan(1), out var p))
                pid = p;
            else if (line.StartsWith('n') && pid != null && line.Contains(":" + port + "->")) {
                string? path = null;

                try {
                    // Reading the main module can fail for another user's process; the id is then
                    // returned with a null path.
                    path = Process.GetProcessById(pid.Value).MainModule?.FileName;
                }
                catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception) {
                }

                return new ProcessInfo(pid.Value, path, null);
            }
        }

        return null;
    }
}
