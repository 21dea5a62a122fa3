/*
 * Detects the Windows Command Prompt and opens it with proxy and certificate environment variables
 * set. ReadApplications returns at most one entry, and none off Windows. Execute starts cmd in the
 * user's home folder and keeps the session open.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Draretix.Desktop.Launcher.Utils;

namespace Draretix.Desktop.Launcher.Providers;

/// <summary>
/// Provides Windows Command Prompt (cmd.exe) hooking support.
/// </summary>
public class WindowsCmdApplicationProvider : HookableApplicationProvider
{
    public override async Task<IReadOnlyCollection<HookableApplication>> ReadApplications()
    {
        var result = new List<HookableApplication>();

        if (!System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            return result;

        // COMSPEC takes precedence, with the System32 cmd.exe as the fallback. A path that does
        // not exist yields an empty list.
        var cmdPath = Environment.GetEnvironmentVariable("COMSPEC")
                      ?? Path.Combine(Environment.SystemDirectory, "cmd.exe");

        if (!File.Exists(cmdPath))
            return result;

        var version = await GetCmdVersion(cmdPath);

        // If the version read fails, cmd is still listed, with version "unknown".
        result.Add(new HookableApplication("Command Prompt", cmdPath, version ?? "unknown", "stable", Id));

        return result;
    }

    private static async Task<string?> GetCmdVersion(string cmdPath)
    {
        var output = await PExec.RunAndGetStdout(cmdPath, "/c ver", 5, true);

        if (output == null)
            return null;

        // For example, output "Microsoft Windows [Version 10.0.19045.1234]" gives
        // "10.0.19045.1234"; no match returns null.
        var match = Regex.Match(output, @"Version\s+([\d.]+)");

        return match.Success ? match.Groups[1].Value : null;
    }

    public override Task<HookableApplicationExecutionResult> Execute(
        HookableApplication application, HookableApplicationRunOptions options)
    {
        var certificateDeployer = new ShellCertificateDeployer(options.Certificate);
        var loader = new ShellEnvironmentVariableLoader(certificateDeployer);

        // /K runs the title command and leaves the session open; the window title marks it as
        // hooked.
        var processStartInfo = new ProcessStartInfo
        {
            FileName = application.Path,
            Arguments = "/K title Draretix Hooked CMD",
            UseShellExecute = false,
            WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        };

        // Variables are applied in order: certificate, proxy, then caller-supplied custom ones.
        ShellEnvironmentVariableHelper.Update(processStartInfo,
            loader.AddCertificateVariables());

        ShellEnvironmentVariableHelper.Update(processStartInfo,
            loader.AddProxyVariables(options.Address.ToString(), options.Port));

        ShellEnvironmentVariableHelper.Update(processStartInfo,
            options.CustomEnvironmentVariables);

        var process = Process.Start(processStartInfo);

        // A null process yields an unsuccessful result with a message. Both outcomes complete
        // synchronously through Task.FromResult.
        if (process == null)
            return Task.FromResult(new HookableApplicationExecutionResult(false, "Failed to start Command Prompt"));

        return Task.FromResult(new HookableApplicationExecutionResult(true, null));
    }
}
