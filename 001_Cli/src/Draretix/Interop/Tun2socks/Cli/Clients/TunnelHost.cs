/*
 * Starts an elevated copy of this program's own executable as a traffic-capturing helper and
 * controls it over a fresh named pipe. StartAsync creates the pipe and launches the helper with
 * its settings as command-line strings. It then waits for the helper to connect, sends a
 * serialized config line and expects "READY" back. After that a background pump turns each
 * incoming line into either an onOrigin callback or a log entry. DisposeAsync asks the helper to
 * exit and waits briefly, and CleanupAsync resets every field so that a later attempt starts
 * clean.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Net;
using System.Runtime.InteropServices;
using Draretix.Interop.Privilege;

namespace Draretix.Interop.Tun2socks.Cli.Clients;

public sealed class TunnelHost : IAsyncDisposable
{
    /// <summary>
    /// The same capability list is used for the first check, the elevated launch and the later
    /// recheck, so all three judge privilege the same way.
    /// </summary>
    private const string SidecarCapabilities = "cap_net_admin,cap_net_raw";

    private ElevatedChild? _process;

    private NamedPipeServerStream? _pipe;
    private StreamWriter? _writer;
    private Task? _readPump;

    /// <summary>
    /// Set at the start of each attempt and cleared by CleanupAsync, so the read pump stops calling
    /// back once the host is torn down.
    /// </summary>
    private Action<int, IPEndPoint>? _onOrigin;

    /// <summary>
    /// False when no helper exists, which includes any time after CleanupAsync has nulled _process.
    /// </summary>
    public bool Running => _process is { HasExited: false };

    public async Task<bool> StartAsync(
        IPEndPoint socks5Endpoint,
        int mtu = 1500,
        bool hijackIpv6 = true,
        IReadOnlyList<string>? bypassV4 = null,
        IReadOnlyList<string>? bypassV6 = null,
        IReadOnlyList<string>? processAllowlist = null,
        TunnelTrafficOptions? traffic = null,
        Action<string>? log = null,
        Action<int, IPEndPoint>? onOrigin = null)
    {
        var currentPid = Process.GetCurrentProcess().Id;
        var commandName = TunnelHostHelper.GetExecutableCommandName();
        var pipeDirectory = Path.GetTempPath();

        // Captured once before any attempt. If the first attempt fails and the binary has gained
        // the capabilities since this check, exactly one more attempt is made.
        var alreadyPrivileged = await PrivilegedProcessLauncher.LinuxBinaryAlreadyPrivilegedAsync(
            commandName, SidecarCapabilities);

        async Task<bool> tryStartAsync()
        {
            _onOrigin = onOrigin;

            // Twelve hex characters of a new GUID give each attempt its own pipe name. A retry
            // therefore never reuses the name of a pipe that has been disposed.
            var pipeName = "flxtun" + Guid.NewGuid().ToString("N")[..12];

            // The control pipe is created before elevating so the helper can connect as soon as it starts.
            _pipe = new NamedPipeServerStream(
                pipeName,
                PipeDirection.InOut,
                maxNumberOfServerInstances: 1,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous);

            var arguments = new[]
            {
                currentPid.ToString(),
                pipeName,
                socks5Endpoint.Address.ToString(),
                socks5Endpoint.Port.ToString(),
                mtu.ToString(),
                hijackIpv6 ? "1" : "0",
                pipeDirectory,
            };

            try
            {
                _process = await PrivilegedProcessLauncher.RunElevatedAsync(
                    commandName,
                    arguments,
                    false,
                    "Draretix needs administrator rights to capture system-wide traffic (it creates a virtual network adapter and updates routing).",
                    false,
                    SidecarCapabilities,
                    () => PrivilegedProcessLauncher.LinuxBinaryAlreadyPrivilegedAsync(
                        commandName, SidecarCapabilities),
                    log,
                    "tun");
            }
            catch (Exception ex)
            {
                log?.Invoke($"Tunnel elevation failed: {ex.Message}");
                await CleanupAsync();
                return false;
            }

            // A null result means elevation produced no helper, so the pipe is released and the
            // attempt fails.
            if (_process is null)
            {
                await CleanupAsync();
                return false;
            }

            try
            {
                // Race the connection against the child exiting so a helper that dies before connecting
                // fails fast instead of blocking until the full timeout.
                var connectTask = _pipe.WaitForConnectionAsync();
                var exitTask = _process.WaitForExitAsync();
                // WaitAsync throws a TimeoutException after 300 seconds. The catch below reports
                // it as a handshake failure.
                if (await Task.WhenAny(connectTask, exitTask).WaitAsync(TimeSpan.FromSeconds(300)) == exitTask)
                {
                    log?.Invoke($"PRIVILEGED_HELPER_EXITED (code {_process.ExitCode?.ToString() ?? "unknown"}): the privileged helper exited before the tunnel control channel connected.");
                    await CleanupAsync();

                    // CleanupAsync has just disposed the pipe, so the pending connect task faults.
                    // Awaiting it here and ignoring the exception keeps that fault from going
                    // unobserved.
                    try { await connectTask; } catch { }

                    return false;
                }

                await connectTask;

                // AutoFlush sends each line at once. The handshake waits for a reply after writing
                // a single line, and DisposeAsync relies on "exit" arriving right away.
                _writer = new StreamWriter(_pipe) { AutoFlush = true };

                var reader = new StreamReader(_pipe);

                // Missing options fall back to defaults, and null lists become empty arrays, so
                // the config never carries nulls.
                var trafficOptions = traffic ?? new TunnelTrafficOptions();

                var config = new TunnelConfig
                {
                    BypassV4 = bypassV4?.ToArray() ?? Array.Empty<string>(),
                    BypassV6 = bypassV6?.ToArray() ?? Array.Empty<string>(),
                    ProcessAllowlist = processAllowlist?.ToArray() ?? Array.Empty<string>(),
                    UnsniffedPolicy = trafficOptions.UnsniffedPolicy,
                    BlockQuic = trafficOptions.BlockQuic,
                    HijackAllDnsPorts = trafficOptions.CaptureHardcodedDns
                };

                await _writer.WriteLineAsync(config.Serialize());

                // If no line arrives within 30 seconds, the timeout goes to the catch. If the
                // stream ends, the line is null and the log shows "<eof>".
                var readyLine = await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(30));

                if (readyLine == "READY")
                {
                    // The pump gets this same reader because it may already hold bytes buffered
                    // past the READY line.
                    _readPump = Task.Run(() => ReadControlPumpAsync(reader, log));

                    return true;
                }

                log?.Invoke($"Tunnel did not report READY: {readyLine ?? "<eof>"}");
                await CleanupAsync();

                return false;
            }
            catch (Exception ex)
            {
                log?.Invoke($"Tunnel handshake failed: {ex.Message}");
                await CleanupAsync();

                return false;
            }
        }

        if (await tryStartAsync())
        {
            return true;
        }

        // The result of the second attempt is returned as it is, so there is never a third
        // attempt.
        if (!alreadyPrivileged && await PrivilegedProcessLauncher.LinuxBinaryAlreadyPrivilegedAsync(
                commandName, SidecarCapabilities))
        {
            log?.Invoke("Retrying tunnel launch directly — the sidecar now has the required capabilities.");

            return await tryStartAsync();
        }

        return false;
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            // "exit" is only sent when the handshake got far enough to create a writer and the
            // helper is still running.
            if (_writer is not null && _process is { HasExited: false })
            {
                try
                {
                    await _writer.WriteLineAsync("exit");
                }
                catch
                {
                    // best-effort
                }
            }

            if (_process is { HasExited: false })
            {
                try
                {
                    // A timeout or any failure here is ignored. Cleanup then disposes the process
                    // handle without waiting any longer.
                    await _process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(10));
                }
                catch
                {
                    // fall through to cleanup
                }
            }
        }
        finally
        {
            await CleanupAsync();
        }
    }

    /// <summary>
    /// The loop ends when ReadLineAsync returns null because the helper closed the pipe, or throws
    /// because CleanupAsync disposed it.
    /// </summary>
    private async Task ReadControlPumpAsync(StreamReader reader, Action<string>? log)
    {
        try
        {
            while (true)
            {
                var line = await reader.ReadLineAsync().ConfigureAwait(false);

                if (line is null)
                {
                    break;
                }

                // A line counts as an origin report only if it parses and yields a non-null
                // endpoint. Every other line is logged as helper output.
                if (TunnelOriginMessage.TryParse(line, out var port, out var origin) && origin is not null)
                {
                    _onOrigin?.Invoke(port, origin);

                    continue;
                }

                log?.Invoke($"Tunnel sidecar: {line}");
            }
        }
        catch
        {
            // pipe closed
        }
    }

    private async Task CleanupAsync()
    {
        // Every step checks for null, sets the field to null afterwards and ignores dispose
        // errors, so the failure paths and DisposeAsync can all call this more than once. The
        // writer is not disposed on its own, and the read pump is dropped without being awaited.
        _onOrigin = null;

        if (_pipe is not null)
        {
            try { await _pipe.DisposeAsync(); } catch { }
            _pipe = null;
        }

        _writer = null;
        _readPump = null;

        if (_process is not null)
        {
            try { await _process.DisposeAsync(); } catch { }
            _process = null;
        }
    }
}
