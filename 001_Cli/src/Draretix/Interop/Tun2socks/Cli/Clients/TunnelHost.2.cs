/*
 * Starts a privileged helper process from this program's own executable and controls it over a
 * named pipe that this class creates. Each start attempt passes the parent pid, the pipe name, the
 * SOCKS5 endpoint, the MTU, the IPv6 flag and the temp directory as arguments. It then waits for
 * the child to connect, writes one serialized config line and expects "READY" back. After READY, a
 * background pump reads further lines and hands parsed (connection id, origin) pairs to the
 * callback held in _onOrigin. CleanupAsync resets the pipe, writer, pump and process, which lets a
 * failed attempt be retried and ends the teardown in DisposeAsync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Draretix.Interop.Privilege;

namespace Draretix.Interop.Tun2socks.Cli.Clients
{
    /// <summary>
    /// Launches and supervises the privileged tunnel child process.
    /// </summary>
    public sealed class TunnelHost : IAsyncDisposable
    {
        /// <summary>
        /// These four fields are set during an attempt in StartAsync and set back to null by
        /// CleanupAsync.
        /// </summary>
        private System.Diagnostics.Process? _process;
        private NamedPipeServerStream? _pipe;
        private StreamWriter? _writer;
        private Task? _readPump;

        // Receives the (connection id, origin) pairs reported by the child over the control pipe.
        private Action<int, IPEndPoint>? _onOrigin;

        /// <summary>
        /// This is false before any start, after CleanupAsync has set the process to null, and once
        /// the child has exited.
        /// </summary>
        public bool Running => _process is { HasExited: false };

        /// <summary>
        /// Returns true only when a launch attempt reaches READY. There are at most two attempts.
        /// </summary>
        public async Task<bool> StartAsync(IPEndPoint socks5Endpoint, int mtu = 1500, bool hijackIpv6 = true,
            IReadOnlyList<string>? bypassV4 = null, IReadOnlyList<string>? bypassV6 = null,
            IReadOnlyList<string>? processAllowlist = null, TunnelTrafficOptions? traffic = null,
            Action<string>? log = null, Func<string, Task<bool>>? osxAcquireElevation = null,
            Action<int, IPEndPoint>? onOrigin = null)
        {
            // This pid is sent to the child as argv[0].
            var currentPid = System.Diagnostics.Process.GetCurrentProcess().Id;
            var commandName = TunnelHostHelper.GetExecutableCommandName();
            var pipeDirectory = System.IO.Path.GetTempPath();

            // A binary that already carries the required file capabilities needs no elevation prompt.
            var alreadyPrivileged = await PrivilegedProcessLauncher
                .LinuxBinaryAlreadyPrivilegedAsync(commandName, "cap_net_admin,cap_net_raw");

            // The capability check above is run before this first attempt, so the condition below
            // can spot a change caused by the attempt.
            if (await TryStartAsync())
                return true;

            // If the binary gained the capabilities during the failed attempt, retry the launch once.
            if (!alreadyPrivileged
                && await PrivilegedProcessLauncher
                    .LinuxBinaryAlreadyPrivilegedAsync(commandName, "cap_net_admin,cap_net_raw"))
            {
                // A retry happens only when the capabilities were missing before the first attempt
                // and present after it, so it can happen once at most.
                log?.Invoke("Retrying tunnel launch directly — the sidecar now has the required capabilities.");
                return await TryStartAsync();
            }

            return false;

            async Task<bool> TryStartAsync()
            {
                // The callback is stored again on each attempt because CleanupAsync sets it to
                // null after a failure.
                _onOrigin = onOrigin;

                // The name is "flxtun" plus the first 12 hex digits of a new GUID, 18 characters
                // in all. Each attempt gets a fresh name because the previous pipe has been
                // disposed.
                var pipeName = "flxtun" + Guid.NewGuid().ToString("N").Substring(0, 12);

                // Control channel: byte mode, single connection.
                _pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);

                // argv[0]=parent-pid, argv[1]=pipe, argv[2]=socks5 ip, argv[3]=socks5 port, argv[4]=mtu,
                // argv[5]=hijack-ipv6 (1/0), argv[6]=pipe-directory. Traffic options travel in the
                // config line once the pipe is connected.
                var args = new[]
                {
                    currentPid.ToString(),
                    pipeName,
                    socks5Endpoint.Address.ToString(),
                    socks5Endpoint.Port.ToString(),
                    mtu.ToString(),
                    hijackIpv6 ? "1" : "0",
                    pipeDirectory
                };

                // Elevates the helper; on Linux it may be granted cap_net_admin and cap_net_raw instead.
                try
                {
                    // An exception here, or a null process below, ends this attempt with cleanup
                    // and false.
                    _process = await PrivilegedProcessLauncher.RunElevatedAsync(commandName, args, false,
                        "Draretix needs administrator rights to capture system-wide traffic (it creates a virtual network adapter and updates routing).",
                        false,
                        "cap_net_admin,cap_net_raw",
                        () => PrivilegedProcessLauncher.LinuxBinaryAlreadyPrivilegedAsync(commandName, "cap_net_admin,cap_net_raw"),
                        osxAcquireElevation,
                        log
                    );
                }
                catch (Exception ex)
                {
                    log?.Invoke($"Tunnel elevation failed: {ex.Message}");
                    await CleanupAsync();
                    return false;
                }

                if (_process == null)
                {
                    await CleanupAsync();
                    return false;
                }

                try
                {
                    // The connection wait starts before racing it against the child's exit, so a
                    // quick connect is not missed.
                    var connectTask = _pipe!.WaitForConnectionAsync();
                    var exitTask = _process.WaitForExitAsync();

                    // If neither task finishes within 300 seconds, WaitAsync throws a
                    // TimeoutException. The outer catch handles it with cleanup and false.
                    var first = await Task.WhenAny(connectTask, exitTask).WaitAsync(TimeSpan.FromSeconds(300));

                    // The pipe is disposed first. The empty catch then swallows whatever the
                    // pending connect wait ends with.
                    if (first == exitTask)
                    {
                        // TryGetExitCode can return null. A null int? interpolates as empty text,
                        // so the log then reads "(code )".
                        log?.Invoke($"PRIVILEGED_HELPER_EXITED (code {TryGetExitCode(_process)}): the " +
                                    "privileged helper exited before the tunnel control channel connected.");
                        await CleanupAsync();

                        try
                        {
                            await connectTask;
                        }
                        catch
                        {
                        }

                        return false;
                    }

                    // Awaiting the finished task rethrows any connection error into the catch
                    // below.
                    await connectTask;

                    // AutoFlush makes each WriteLineAsync reach the child at once. The writer and
                    // the reader share the one pipe.
                    _writer = new StreamWriter(_pipe) { AutoFlush = true };
                    var reader = new StreamReader(_pipe);

                    // Send the config before waiting for READY: bypass lists and traffic options.
                    var trafficOptions = traffic ?? new TunnelTrafficOptions();

                    // Null lists become empty arrays. CaptureHardcodedDns is sent as
                    // HijackAllDnsPorts.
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

                    // Exactly one line must arrive within 30 seconds. A timeout throws into the
                    // catch, and end of stream gives null, which is logged as "<eof>".
                    var ready = await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(30));

                    if (ready == "READY")
                    {
                        // The pump reuses this StreamReader. Any bytes it has already buffered
                        // past READY would be lost with a new reader.
                        _readPump = Task.Run(() => ReadControlPumpAsync(reader));
                        return true;
                    }

                    log?.Invoke($"Tunnel did not report READY: {ready ?? "<eof>"}");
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
        }

        /// <summary>
        /// "exit" is sent only when a writer exists and the child is still running. Send errors are
        /// ignored.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            try
            {
                if (_writer != null && _process is { HasExited: false })
                {
                    try
                    {
                        await _writer.WriteLineAsync("exit");
                    }
                    catch
                    {
                    }
                }

                if (_process is { HasExited: false })
                {
                    try
                    {
                        // A timeout after 10 seconds is swallowed, and the finally block still
                        // runs CleanupAsync.
                        await _process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(10));
                    }
                    catch
                    {
                    }
                }
            }
            finally
            {
                await CleanupAsync();
            }
        }

        /// <summary>
        /// Pumps control lines from the child and forwards origin messages to the callback.
        /// Ends when the pipe closes (child exit or host teardown).
        /// </summary>
        private async Task ReadControlPumpAsync(StreamReader reader)
        {
            try
            {
                while (true)
                {
                    // ReadLineAsync returns null at end of stream, which ends the loop.
                    var line = await reader.ReadLineAsync().ConfigureAwait(false);

                    if (line == null)
                        break;

                    // Lines that fail to parse, or that parse without an origin, are skipped.
                    // _onOrigin is read on every message, so messages are dropped once
                    // CleanupAsync has set it to null.
                    if (TunnelOriginMessage.TryParse(line, out var connectionId, out var origin) && origin != null)
                        _onOrigin?.Invoke(connectionId, origin);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Process.ExitCode throws when the exit code cannot be read, and that case becomes null
        /// here.
        /// </summary>
        private static int? TryGetExitCode(System.Diagnostics.Process process)
        {
            try
            {
                return process.ExitCode;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The cleanup runs after a failed attempt and during disposal, and it leaves the fields
        /// ready for another attempt.
        /// </summary>
        private async Task CleanupAsync()
        {
            // The callback is cleared first so the pump stops forwarding origins before the pipe
            // goes away.
            _onOrigin = null;

            if (_pipe != null)
            {
                try
                {
                    await _pipe.DisposeAsync();
                }
                catch
                {
                }

                _pipe = null;
            }

            _writer = null;
            // The pump task is dropped without awaiting it. Its own catch absorbs whatever the
            // closed pipe causes.
            _readPump = null;

            // Process.Dispose releases the handle. It does not end the child.
            _process?.Dispose();
            _process = null;
        }
    }
}
