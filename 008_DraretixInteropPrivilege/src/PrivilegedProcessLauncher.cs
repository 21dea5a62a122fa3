using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using Draretix.Interop.Privilege.Macos;
using Process = System.Diagnostics.Process;

namespace Draretix.Interop.Privilege
{
    /// <summary>
    /// Utility class providing methods to launch a given native process with administrator rights (macOS/Windows/Linux).
    /// </summary>
    public static class PrivilegedProcessLauncher
    {
        private static readonly string[] AskpassUtilities =
        {
            "ssh-askpass",
            "ksshaskpass",
            "ssh-askpass-gnome",
            "lxqt-sudo",
            "/usr/libexec/openssh/ssh-askpass"
        };

        /// <summary>
        /// Optional callback receiving diagnostic messages about
        /// the launch backend selection (macOS privileged helper
        /// availability, fallback decisions, ...).
        /// </summary>
        public static Action<string>? DiagnosticLog { get; set; }

        private static void Diag(Action<string>? log, string message)
        {
            log?.Invoke(message);

            DiagnosticLog?.Invoke(message);
        }

        /// <summary>
        /// Starts the specified command line process as an elevated (administrator) process.
        /// </summary>
        /// <param name="commandName">The full path to the native executable to start.</param>
        /// <param name="args">A list of the computed string representing the command without the native executable itself.</param>
        /// <param name="redirectStdInOut">Set to true if you want to be able to read the process output.</param>
        /// <param name="askPasswordPrompt">Custom window title of the ask password prompt (ignored on Windows).</param>
        /// <param name="redirectStandardError">Set to true if you want to read the process stderr further down the line.</param>
        /// <param name="linuxCapabilities">
        /// Linux capabilities to set on the executable before execution (e.g. "cap_net_raw,cap_net_admin").
        /// Taken into account only on Linux.
        /// </param>
        /// <param name="linuxAlreadyPrivilegedCheck">
        /// Optional Linux-only pre-check. When it returns true, the elevation machinery is skipped and the
        /// process is started directly. Used by callers that already manage their own capability setup.
        /// </param>
        /// <param name="log">Optional callback that will receive diagnostic information about the launch steps.</param>
        /// <param name="sidecarId">
        /// Identifier of the sidecar binary (e.g. "draretix-tls-initialize").
        /// When provided and the user is on macOS with the privileged helper
        /// available, the launch is delegated to it and no administrator
        /// password prompt is shown. Ignored on other platforms.
        /// </param>
        /// <returns>The elevated child.</returns>
        public static async Task<ElevatedChild?> RunElevatedAsync(
            string commandName,
            string[] args,
            bool redirectStdInOut,
            string askPasswordPrompt,
            bool redirectStandardError = false,
            string linuxCapabilities = "cap_net_raw,cap_net_admin",
            Func<Task<bool>>? linuxAlreadyPrivilegedCheck = null,
            Action<string>? log = null,
            string? sidecarId = null)
        {
            if (sidecarId != null && OperatingSystem.IsMacOS())
            {
                var helperChild = await TryLaunchWithMacosHelperAsync(sidecarId, args, log)
                    .ConfigureAwait(false);

                if (helperChild != null)
                    return helperChild;
            }

            var process = await RunElevatedProcessAsync(commandName, args, redirectStdInOut,
                    askPasswordPrompt, redirectStandardError, linuxCapabilities,
                    linuxAlreadyPrivilegedCheck, log)
                .ConfigureAwait(false);

            return process == null ? null : new ProcessElevatedChild(process);
        }

        /// <summary>
        /// Tries launching the sidecar through the optional privileged helper.
        /// <c>null</c> means "fall back to the classic launch".
        /// </summary>
        [SupportedOSPlatform("macos")]
        private static async Task<ElevatedChild?> TryLaunchWithMacosHelperAsync(
            string sidecarId, string[] args, Action<string>? log)
        {
            if (!MacosPrivilegedHelper.IsAvailable)
            {
                Diag(log,
                    $"macOS privileged helper not available for '{sidecarId}' " +
                    $"({MacosPrivilegedHelper.UnavailableReason}); " +
                    "using the authorization dialog.");

                return null;
            }

            try
            {
                var child = await MacosPrivilegedHelper.LaunchSidecarAsync(sidecarId, args)
                    .ConfigureAwait(false);

                Diag(log,
                    $"macOS privileged helper launched '{sidecarId}' (pid {child.Pid}).");

                return child;
            }
            catch (Exception e)
            {
                Diag(log,
                    $"macOS privileged helper failed to launch '{sidecarId}', falling back to the " +
                    $"authorization dialog: {e.Message}");
                
                return null;
            }
        }

        private static async Task<Process?> RunElevatedProcessAsync(
            string commandName, string[] args, bool redirectStdInOut,
            string askPasswordPrompt, bool redirectStandardError,
            string linuxCapabilities,
            Func<Task<bool>>? linuxAlreadyPrivilegedCheck,
            Action<string>? log)
        {
            var fullArgs = string.Join(" ", args.Select(EscapeArgument));

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return RunElevatedWindows(commandName, fullArgs, redirectStdInOut, redirectStandardError);
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                return await RunElevatedOsx(commandName, args, fullArgs, redirectStdInOut,
                    askPasswordPrompt, redirectStandardError);
            }

            return await RunElevatedLinux(commandName, fullArgs, redirectStdInOut, askPasswordPrompt,
                redirectStandardError, linuxCapabilities, linuxAlreadyPrivilegedCheck, log);
        }

        private static string EscapeArgument(string segment)
        {
            if (string.IsNullOrEmpty(segment))
                return "\"\"";

            if (!segment.Any(c => char.IsWhiteSpace(c) || c == '"'))
                return segment;

            return "\"" + segment.Replace("\"", "\\\"") + "\"";
        }

        private static Process? RunElevatedWindows(
            string commandName, string fullArgs, bool redirectStdInOut, bool redirectStandardError)
        {
            if (redirectStdInOut)
            {
                var processStartInfo = new ProcessStartInfo(commandName, fullArgs)
                {
                    UseShellExecute = false,
                    Verb = "runas",
                    RedirectStandardOutput = true,
                    RedirectStandardInput = true,
                    RedirectStandardError = redirectStandardError,
                    CreateNoWindow = true
                };

                return Process.Start(processStartInfo);
            }

            var psi = new ProcessStartInfo(commandName, fullArgs)
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true
            };

            return Process.Start(psi);
        }

        private static async Task<Process?> RunElevatedOsx(
            string commandName, string[] args, string fullArgs, bool redirectStdInOut,
            string askPasswordPrompt, bool redirectStandardError)
        {
            var preferSudoFirst = Environment.GetEnvironmentVariable("DraretixDesktopVersion") != null 
                                  || string.Equals(Environment.GetEnvironmentVariable("DraretixGraphicalPrivilegePrompt"), "TRUE", StringComparison.OrdinalIgnoreCase);

            if (preferSudoFirst)
            {
                preferSudoFirst = !(await OsxCanSudoNonInteractively().ConfigureAwait(false));
            }

            if (preferSudoFirst)
            {
                return redirectStdInOut
                    ? StartOsxElevatedStreamed(commandName, args, redirectStandardError)
                    : StartOsxElevatedOneShot(commandName, args, askPasswordPrompt);
            }
      
            return Process.Start(new ProcessStartInfo("sudo", "-n \"" + commandName + "\" " + fullArgs)
            {
                UseShellExecute = false,
                Verb = "runas",
                RedirectStandardOutput = redirectStdInOut,
                RedirectStandardInput = redirectStdInOut,
                RedirectStandardError = redirectStandardError,
            });
        }

        private static Process? StartOsxElevatedOneShot(string commandName, string[] args, string prompt)
        {
            // In case of with administrator privilege, we have to escape again
            var fullCommand = string.Join(" ", new[] { commandName }.Concat(args).Select(QuoteForShell));
            var script = "do shell script " + QuoteForAppleScript(fullCommand);
            
            if (!string.IsNullOrWhiteSpace(prompt))
                script += " with prompt " + QuoteForAppleScript(prompt);

            script += " with administrator privileges";

            return Process.Start(new ProcessStartInfo("/usr/bin/osascript")
            {
                UseShellExecute = false,
                ArgumentList = { "-e", script }
            });
        }

        private static async Task<bool> OsxCanSudoNonInteractively()
        {
            try
            {
                var probe = Process.Start(new ProcessStartInfo("sudo", "-n -v")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                });

                if (probe == null) return false;
                await probe.WaitForExitAsync().ConfigureAwait(false);

                return probe.ExitCode == 0;
            }
            catch
            {
                return false;
            }
        }

        private static Process? StartOsxElevatedStreamed(
            string commandName, string[] args, bool redirectStandardError)
        {
            var command = new[] { "/usr/bin/security", "-q", "execute-with-privileges", "/bin/sh",
                "-c", "exec \"$0\" \"$@\" 1>&2", commandName }.Concat(args);

            var psi = new ProcessStartInfo("/bin/sh")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardInput = true,
                RedirectStandardError = redirectStandardError,
                ArgumentList = { "-c", "exec " + string.Join(" ", command.Select(QuoteForShell)) + " 2>&1" }
            };

            return Process.Start(psi);
        }

        private static string QuoteForShell(string value) => "'" + value.Replace("'", "'\\''") + "'";

        private static string QuoteForAppleScript(string value) => "\"" +
                                                                   value.Replace("\\", "\\\\")
                                                                       .Replace("\"", "\\\"") + "\"";

        private static async Task<Process?> RunElevatedLinux(
            string commandName, string fullArgs, bool redirectStdInOut,
            string askPasswordPrompt, bool redirectStandardError,
            string linuxCapabilities,
            Func<Task<bool>>? alreadyPrivilegedCheck,
            Action<string>? log)
        {
            if (alreadyPrivilegedCheck != null && await alreadyPrivilegedCheck().ConfigureAwait(false))
            {
                return StartLinuxProcess(commandName, fullArgs, redirectStdInOut, redirectStandardError);
            }

            var askpassUtility = await FindFirstAvailableAskpassUtility();

            if (askpassUtility != null)
            {
                var (askpassName, askpassPath) = askpassUtility.Value;
                log?.Invoke("Using askpass utility: " + askpassName + " at " + askpassPath);

                return StartLinuxProcessWithAskpass(commandName, fullArgs, redirectStdInOut,
                    redirectStandardError, askPasswordPrompt, askpassName, askpassPath, linuxCapabilities);
            }

            log?.Invoke("No askpass utility found, falling back to pkexec");

            var innerCommand = BuildSetcapAndRunCommand(commandName, fullArgs, linuxCapabilities);

            return StartLinuxProcess("pkexec", $"sh -c \"{innerCommand.Replace("\"", "\\\"")}\"",
                redirectStdInOut, redirectStandardError);
        }

        /// <summary>
        /// Checks whether ALL the requested Linux capabilities are already granted
        /// as permitted+effective file capabilities on the binary itself.
        /// </summary>
        public static async Task<bool> LinuxBinaryAlreadyPrivilegedAsync(
            string binaryPath, string requiredCapabilities)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                return false;

            try
            {
                // Running as root: no capability needed.
                if (GetEuid() == 0)
                    return true;
            }
            catch
            {
                // P/Invoke not available, keep going with getcap check.
            }

            var required = requiredCapabilities
                .Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(c => c.Trim())
                .Where(c => c.Length > 0)
                .ToArray();

            if (required.Length == 0)
                return false;

            var granted = await GetEffectiveFileCapabilitiesAsync(binaryPath);

            return required.All(granted.Contains);
        }

        /// <summary>
        /// Effective file capabilities of a binary, as reported by getcap.
        /// Output format (getcap):
        ///   /path/to/bin = cap_net_admin,cap_net_raw+eip
        /// </summary>
        private static async Task<System.Collections.Generic.HashSet<string>>
            GetEffectiveFileCapabilitiesAsync(string binaryPath)
        {
            var result = new System.Collections.Generic.HashSet<string>(
                StringComparer.OrdinalIgnoreCase);

            try
            {
                var getcapPath = await GetBinaryPathX("getcap");
                
                if (getcapPath == null)
                    return result;

                var psi = new ProcessStartInfo(getcapPath, EscapeArgument(binaryPath))
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                };

                var process = Process.Start(psi);
                
                if (process == null) return result;
                
                var output = await process.StandardOutput.ReadToEndAsync();
                await process.WaitForExitAsync();

                if (process.ExitCode != 0 || string.IsNullOrWhiteSpace(output))
                    return result;

                // Keep only the capability definitions for this binary.
                var definitions = output.Trim();
                
                if (definitions.StartsWith(binaryPath, StringComparison.Ordinal))
                    definitions = definitions.Substring(binaryPath.Length).Trim();

                // Format cap_net_raw,cap_net_admin+eip (or =eip)
                foreach (var entry in definitions.Split(new[] { ' ', '\t' },
                    StringSplitOptions.RemoveEmptyEntries))
                {
                    var sepIndex = entry.IndexOfAny(new[] { '=', '+' });
                    
                    if (sepIndex <= 0 || sepIndex == entry.Length - 1)
                        continue;

                    var caps = entry.Substring(0, sepIndex);
                    var flags = entry.Substring(sepIndex + 1);

                    // Effective file capabilities have the e and p flags set.
                    if (!(flags.Contains('e') && flags.Contains('p')))
                        continue;

                    foreach (var cap in caps.Split(',', StringSplitOptions.RemoveEmptyEntries))
                        result.Add(cap.Trim());
                }
            }
            catch
            {
                // getcap absent, not permitted on path, etc.: nothing granted.
            }

            return result;
        }

        /// <summary>
        /// Builds the command to run under elevation: set the capabilities on the target binary then run it.
        /// </summary>
        private static string BuildSetcapAndRunCommand(string commandName, string fullArgs, string linuxCapabilities)
        {
            return $"setcap {linuxCapabilities}=eip \"{commandName}\" 2>/dev/null; \"{commandName}\" {fullArgs}";
        }

        /// <summary>
        /// Starts an external Linux process with optional standard input and output redirection.
        /// </summary>
        private static Process StartLinuxProcess(string execCommandName, string execArgs, bool redirectStdInOut,
            bool redirectStandardError, 
            Dictionary<string, string>? envVars = null)
        {
            var processStartInfo = new ProcessStartInfo(execCommandName, execArgs)
            {
                UseShellExecute = false,
                RedirectStandardOutput = redirectStdInOut,
                RedirectStandardInput = redirectStdInOut,
                RedirectStandardError = redirectStandardError,
            };

            if (envVars != null)
            {
                foreach (var (key, value) in envVars)
                    processStartInfo.Environment[key] = value;
            }

            var processStart = Process.Start(processStartInfo);
            
            if (processStart == null)
                throw new InvalidOperationException("Process start returns null " +
                                                    execCommandName + " " + execArgs);

            return processStart;
        }

        /// <summary>
        /// Starts a Linux process using sudo with an askpass utility
        /// </summary>
        private static Process StartLinuxProcessWithAskpass(
            string commandName, string fullArgs,
            bool redirectStdInOut, bool redirectStandardError,
            string askPasswordPrompt,
            string askpassUtilityName, string askpassUtilityPath,
            string linuxCapabilities)
        {
            string execCommandName;
            string execArgs;
            var envVars = new Dictionary<string, string>();

            var innerCommand = BuildSetcapAndRunCommand(commandName, fullArgs, linuxCapabilities);

            if (askpassUtilityName == "lxqt-sudo")
            {
                execCommandName = askpassUtilityPath;   
                execArgs = $"sh -c \"{innerCommand.Replace("\"", "\\\"")}\"";
            }
            else
            {
                execCommandName = "sudo";
                execArgs = $"-A -p \"{askPasswordPrompt}\" sh -c \"{innerCommand.Replace("\"", "\\\"")}\"";
                envVars["SUDO_ASKPASS"] = askpassUtilityPath;
            }

            return StartLinuxProcess(execCommandName, execArgs, redirectStdInOut, redirectStandardError, envVars);
        }

        /// <summary>
        /// Returns <c>true</c> when the specific executable is found.
        /// </summary>
        public static async Task<bool> BinaryExistsX(string fileName)
        {
            return (await GetBinaryPathX(fileName)) != null;
        }

        /// <summary>
        /// Returns full path of the specific executable, if found.
        ///
        /// Returns <c>null</c> when not found.
        /// </summary>
        public static async Task<string?> GetBinaryPathX(string fileName)
        {
            try
            {
                var startInfo = new ProcessStartInfo("which", fileName)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                };

                var process = Process.Start(startInfo);
                
                if (process == null) return null;
                
                string output = await process.StandardOutput.ReadToEndAsync();
                
                await process.WaitForExitAsync();
                
                return process.ExitCode == 0 ? output.Trim() : null;
            }
            catch
            {
                return null;
            }
        }

        private static async Task<(string AskpassUtilityName, string AskpassUtilityPath)?>
            FindFirstAvailableAskpassUtility()
        {
            foreach (var utility in AskpassUtilities)
            {
                var path = await GetBinaryPathX(utility);
                
                if (path != null)
                    return (utility, path);
            }

            return null;
        }

        [DllImport("libc", EntryPoint = "geteuid")]
        private static extern uint GetEuid();
    }
}
