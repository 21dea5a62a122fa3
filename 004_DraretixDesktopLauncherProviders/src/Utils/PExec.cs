using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Draretix.Desktop.Launcher.Utils;

/// <summary>
/// Starts external programs: runs one to read its output, or launches one and leaves it running.
/// </summary>
public static class PExec
{
    private const int XTimeoutSeconds = 60;

    /// <summary>
    /// Runs the program to its end; returns its standard output, or null when it cannot start,
    /// exits with a non-zero code or runs longer than a minute.
    /// </summary>
    public static Task<string?> X(string exe, string args)
    {
        return RunAndGetStdout(exe, args, XTimeoutSeconds, true);
    }

    /// <summary>
    /// Returns null when the program cannot start, exits with a non-zero code or is still running
    /// after timeoutSeconds (it is then killed).
    /// </summary>
    public static async Task<string?> RunAndGetStdout(string exe, string args, int timeoutSeconds, bool noWindow)
    {
        var processStartInfo = new ProcessStartInfo(exe, args) {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = noWindow,
        };

        Process? process;

        try {
            process = Process.Start(processStartInfo);
        }
        catch (Win32Exception) {
            return null;
        }

        if (process == null)
            return null;

        using (process) {
            var stdoutTask = process.StandardOutput.ReadToEndAsync();
            // Read only so that the program never blocks on a full error pipe.
            _ = process.StandardError.ReadToEndAsync();

            using var timeoutSource = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));

            try {
                await process.WaitForExitAsync(timeoutSource.Token);

                // A child the program left running may hold its output open: that wait is bounded too.
                var stdout = await stdoutTask.WaitAsync(timeoutSource.Token);

                return process.ExitCode == 0 ? stdout : null;
            }
            catch (OperationCanceledException) {
                if (!process.HasExited)
                    process.Kill(true);

                return null;
            }
        }
    }

    /// <summary>
    /// Starts the program and leaves it running; false when it cannot be started.
    /// </summary>
    public static bool Launch(string exe, string args)
    {
        try {
            using var process = Process.Start(new ProcessStartInfo(exe, args) {
                UseShellExecute = false,
            });

            return process != null;
        }
        catch (Win32Exception) {
            return false;
        }
    }

    /// <summary>
    /// Every file named name (on Windows also name plus an extension of PATHEXT) in the folders of
    /// PATH, in PATH order; a folder that links to one already searched (/bin to /usr/bin) is
    /// skipped.
    /// </summary>
    public static IEnumerable<string> WhereExe(string name)
    {
        var path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;

        var candidateNames = new List<string> { name };

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) {
            var extensions = (Environment.GetEnvironmentVariable("PATHEXT") ?? ".COM;.EXE;.BAT;.CMD")
                .Split(';', StringSplitOptions.RemoveEmptyEntries);

            candidateNames.AddRange(extensions.Select(e => name + e.ToLowerInvariant()));
        }

        var seen = new HashSet<string>();

        foreach (var directory in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)) {
            string realDirectory;

            try {
                realDirectory = Directory.ResolveLinkTarget(directory, true)?.FullName ?? Path.GetFullPath(directory);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) {
                continue;
            }

            if (!seen.Add(realDirectory))
                continue;

            foreach (var candidateName in candidateNames) {
                string fullPath;

                try {
                    fullPath = Path.GetFullPath(Path.Combine(directory, candidateName));
                }
                catch (ArgumentException) {
                    continue;
                }

                if (File.Exists(fullPath))
                    yield return fullPath;
            }
        }
    }

    /// <summary>
    /// Runs "exe --version" and applies the regex to its output: the group "version" if the regex
    /// has one, else its first group, else the whole match. Null when nothing matches.
    /// </summary>
    public static async Task<string?> GetExecutableVersion(string exe, string regex)
    {
        var output = await RunAndGetStdout(exe, "--version", 10, true);

        if (output == null)
            return null;

        var match = Regex.Match(output, regex);

        if (!match.Success)
            return null;

        if (match.Groups["version"].Success)
            return match.Groups["version"].Value.Trim();

        return match.Groups.Count > 1 ? match.Groups[1].Value.Trim() : match.Value.Trim();
    }
}
