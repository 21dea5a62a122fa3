/*
 * Starts a tunnel sidecar from command-line arguments. It checks the parent pid, pipe name and
 * SOCKS endpoint, reads the optional MTU, IPv6 and temp-directory settings, connects as a client
 * to the named control pipe, and reads one configuration line from it. When the configuration
 * carries a process allowlist, a ProcessRouter is started and its Decide method becomes the
 * per-flow route selector. Control then passes to the first runner whose OS check and tunnel
 * IsSupported check both pass, and that runner gets the pipe reader and a SyncPipeWriter that
 * serializes writes from several threads. Helpers read /proc entries, parse network lists and
 * policies, build session and log sinks, and cancel a shared token source when the pipe sends exit
 * or the parent process ends.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using System.Net;
using Draretix.Interop.Tun2socks.Cli;
using Draretix.Net.Tun2socks;
using Draretix.Net.Tun2socks.Platform.Linux;
using Draretix.Net.Tun2socks.Platform.Macos;
using Draretix.Net.Tun2socks.Platform.Windows;
using Microsoft.Extensions.Logging;

// The process exit code is whatever RunAsync returns; argument and connection failures each return
// their own nonzero code.
return await SidecarProgram.RunAsync(args);

/// <summary>Simple thread-safe text writer for the pipe (several threads can report).</summary>
internal sealed class SyncPipeWriter
{
    private readonly StreamWriter _writer;
    /// <summary>
    /// A single-slot semaphore lets only one WriteLineAsync use the StreamWriter at a time, because
    /// StreamWriter does not support concurrent writes.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public SyncPipeWriter(StreamWriter writer)
    {
        _writer = writer;
    }

    public async Task WriteLineAsync(string line)
    {
        await _gate.WaitAsync().ConfigureAwait(false);

        try
        {
            // Every write exception is swallowed, so a closed pipe never faults a caller,
            // including Post callers whose task nobody observes.
            await _writer.WriteLineAsync(line).ConfigureAwait(false);
        }
        catch
        {
            // Pipe already gone: ignore.
        }
        finally
        {
            // The release sits in finally, so a failed write does not keep the gate held and block
            // every later writer.
            _gate.Release();
        }
    }

    public void Post(string line)
    {
        // The task is discarded; when several posts run at once, the order of their lines in the
        // pipe is not guaranteed to match call order.
        _ = WriteLineAsync(line);
    }
}

internal static partial class SidecarProgram
{
    public static async Task<int> RunAsync(string[] args)
    {
        // Each validation failure returns its own exit code: 1 for too few arguments, then 2 to 4
        // for the pid, IP and port.
        if (args.Length < 4)
        {
            Console.Error.WriteLine("Usage: fluxzytun <parentPid> <pipeName> <socksIp> <socksPort> [mtu] [hijackIpv6]");
            return 1;
        }

        if (!int.TryParse(args[0], out var parentPid))
        {
            Console.Error.WriteLine("Invalid parent pid: " + args[0]);
            return 2;
        }

        var pipeName = args[1];

        if (!IPAddress.TryParse(args[2], out var socksIp))
        {
            Console.Error.WriteLine("Invalid socks ip: " + args[2]);
            return 3;
        }

        if (!int.TryParse(args[3], out var socksPort))
        {
            Console.Error.WriteLine("Invalid socks port: " + args[3]);
            return 4;
        }

        // A missing or unparsable fifth argument gives 1500; for example "abc" yields 1500, while
        // a parsed number is used as is.
        var mtu = args.Length > 4 && int.TryParse(args[4], out var m) ? m : 1500;
        // IPv6 hijacking is off only when the sixth argument is exactly "0"; if the argument is
        // omitted, or is "1" or "false", it is on.
        var hijackIpv6 = args.Length <= 5 || args[5] != "0";

        // Optional temp directory override.
        if (args.Length > 6 && !string.IsNullOrEmpty(args[6]))
        {
            // On Unix, GetTempPath reads TMPDIR, so this override also moves the log file this
            // process writes later.
            Environment.SetEnvironmentVariable("TMPDIR", args[6]);
        }

        // The parent must already have the pipe server listening; the connect waits up to 15000 ms
        // and otherwise the program returns exit code 8.
        await using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);

        try
        {
            await pipe.ConnectAsync(15000).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Could not connect the control pipe: " + ex.Message);
            return 8;
        }

        // AutoFlush sends each line to the parent at once instead of holding it in the writer's
        // buffer.
        var writer = new StreamWriter(pipe) { AutoFlush = true };
        var reader = new StreamReader(pipe);
        var control = new SyncPipeWriter(writer);
        // The first line on the pipe is the configuration, so the parent must send it right after
        // connecting; a closed pipe gives null, which is passed to TunnelConfig.Parse unchanged.
        var configLine = await reader.ReadLineAsync().ConfigureAwait(false);
        var config = TunnelConfig.Parse(configLine);

        // Process filtering: the router only runs when the allowlist is not empty.
        ProcessRouter? processRouter = null;
        Func<TunnelFlowContext, FlowRoute>? routeSelector = null;

        if (config.ProcessAllowlist.Length != 0)
        {
            processRouter = new ProcessRouter(config.ProcessAllowlist);

            // HasAllowlist can be false even for a non-empty array; then the router is disposed
            // and routeSelector stays null.
            if (processRouter.HasAllowlist)
            {
                processRouter.Start();
                routeSelector = processRouter.Decide;
            }
            else
            {
                // Nothing to match: behave as if disabled.
                processRouter.Dispose();
                processRouter = null;
            }
        }

        try
        {
            // Platforms are tried in the order Windows, Linux, macOS, and the first matching
            // runner's return value becomes the exit code.
            if (OperatingSystem.IsWindows() && WindowsTunnel.IsSupported)
            {
                return await RunWindowsAsync(parentPid, socksIp, socksPort, mtu, hijackIpv6, config, routeSelector,
                    reader, control).ConfigureAwait(false);
            }

            if (OperatingSystem.IsLinux() && LinuxTunnel.IsSupported)
            {
                return await RunLinuxAsync(parentPid, socksIp, socksPort, mtu, hijackIpv6, config, routeSelector, reader,
                    control).ConfigureAwait(false);
            }

            if (OperatingSystem.IsMacOS() && MacosTunnel.IsSupported)
            {
                return await RunMacosAsync(parentPid, socksIp, socksPort, mtu, hijackIpv6, config, routeSelector,
                    reader, control).ConfigureAwait(false);
            }

            // With no supported tunnel, the error goes to the parent over the pipe rather than
            // stderr, and exit code 5 follows.
            await control.WriteLineAsync("ERROR The system tunnel requires Windows 10 build 19041+, Linux with /dev/net/tun, or macOS.")
                .ConfigureAwait(false);
            return 5;
        }
        finally
        {
            // Disposing here stops the router whether the runner returns or throws.
            processRouter?.Dispose();
        }
    }

    /// <summary>
    /// Returns null when no unified line exists, when its path is empty, or when /proc cannot be
    /// read; the line "0::/user.slice/app" yields "/user.slice/app".
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("linux")]
    private static string? ResolveProcessCgroup(int pid)
    {
        // "0::/path" is the unified (cgroup v2) entry.
        try
        {
            foreach (var raw in File.ReadLines($"/proc/{pid}/cgroup"))
            {
                if (raw.StartsWith("0::", StringComparison.Ordinal))
                {
                    var path = raw[3..].Trim();

                    return path.Length > 0 ? path : null;
                }
            }
        }
        catch
        {
            // Process already gone or not visible.
        }

        return null;
    }

    [System.Runtime.Versioning.SupportedOSPlatform("linux")]
    private static uint? ResolveProcessUid(int pid)
    {
        // First field after "Uid:" is the real UID.
        try
        {
            // For "Uid:\t1000\t1000\t1000\t1000", splitting on tabs gives "Uid:" then "1000", so
            // fields[1] is 1000; if that field does not parse, later lines are still scanned.
            foreach (var raw in File.ReadLines($"/proc/{pid}/status"))
            {
                if (!raw.StartsWith("Uid:", StringComparison.Ordinal))
                {
                    continue;
                }

                var fields = raw.Split('\t', StringSplitOptions.RemoveEmptyEntries);

                if (fields.Length >= 2 && uint.TryParse(fields[1], out var uid))
                {
                    return uid;
                }
            }
        }
        catch
        {
            // Process already gone or not visible.
        }

        return null;
    }

    /// <summary>
    /// Entries that TryParse rejects are skipped without notice, so the list can be shorter than
    /// the input.
    /// </summary>
    private static List<System.Net.IPNetwork> ParseNetworks(string[] entries)
    {
        var networks = new List<System.Net.IPNetwork>(entries.Length);

        foreach (var entry in entries)
        {
            if (System.Net.IPNetwork.TryParse(entry, out var network))
            {
                networks.Add(network);
            }
        }

        return networks;
    }

    private static UnsniffedPolicy ResolveUnsniffedPolicy(TunnelConfig config)
    {
        // Matching ignores case. Null or unknown names fall back to TunnelByIp. A numeric string parses
        // even when no member has that value.
        return Enum.TryParse<UnsniffedPolicy>(config.UnsniffedPolicy, ignoreCase: true, out var parsed)
            ? parsed
            : UnsniffedPolicy.TunnelByIp;
    }

    private static IReadOnlySet<int> ResolveBlockedUdpPorts(TunnelConfig config)
    {
        // Blocking QUIC means blocking UDP port 443; otherwise the set is empty, never null.
        return config.BlockQuic ? new HashSet<int> { 443 } : new HashSet<int>();
    }

    /// <summary>
    /// Reads control lines until "exit" in any case, end of stream, or a read error, and all three
    /// paths cancel halt. It shares the reader that supplied the configuration line, so it must
    /// start only after that read.
    /// </summary>
    private static async Task CancelOnExitLine(StreamReader reader, CancellationTokenSource halt)
    {
        try
        {
            string? line;

            do
            {
                line = await reader.ReadLineAsync().ConfigureAwait(false);
            } while (line != null && !line.Equals("exit", StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            // ignored
        }

        // Skips the cancel when the parent-exit watcher or another path has already cancelled.
        if (!halt.IsCancellationRequested)
        {
            await halt.CancelAsync().ConfigureAwait(false);
        }
    }

    private static async Task CancelOnParentExit(int parentPid, CancellationTokenSource halt)
    {
        try
        {
            using var parent = Process.GetProcessById(parentPid);
            // Waiting on halt.Token lets a normal shutdown end this wait through
            // OperationCanceledException, which returns without cancelling.
            await parent.WaitForExitAsync(halt.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Normal stop.
            return;
        }
        catch
        {
            // The parent is already gone: stop.
        }

        // Reached when the parent exits or GetProcessById throws because the pid no longer exists.
        if (!halt.IsCancellationRequested)
        {
            await halt.CancelAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Reports each session's upstream local port and origin to the control pipe,
    /// fire-and-forget through the shared writer.
    /// </summary>
    private static Action<TunnelSessionInfo> CreateProcessSink(SyncPipeWriter control)
    {
        return session =>
        {
            // The parent learns only the local port of the session's upstream endpoint and the
            // origin, in the format built by TunnelOriginMessage.
            control.Post(TunnelOriginMessage.Format(session.UpstreamLocalEndPoint.Port, session.Origin));
        };
    }

    /// <summary>
    /// Logger factory writing traces to a log file in the temp directory;
    /// FLUXZYTUN_LOG_LEVEL selects trace or debug, information otherwise.
    /// </summary>
    private static ILoggerFactory CreateSidecarLoggerFactory()
    {
        // The value is lowercased first, so "DEBUG" selects Debug; an unset or unknown value such
        // as "warn" gives Information.
        var level = (Environment.GetEnvironmentVariable("FLUXZYTUN_LOG_LEVEL")?.ToLowerInvariant()) switch
        {
            "trace" => LogLevel.Trace,
            "debug" => LogLevel.Debug,
            _ => LogLevel.Information
        };

        // The log file name is fixed and placed under GetTempPath, so it follows any TMPDIR
        // override set earlier on Unix.
        return new FileTunnelLoggerFactory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "fluxzytun.log"), level);
    }
}
