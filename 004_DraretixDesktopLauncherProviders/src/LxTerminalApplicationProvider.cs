using System.Diagnostics;
using System.Runtime.InteropServices;
using Draretix.Desktop.Launcher.Utils;

namespace Draretix.Desktop.Launcher;

/// <summary>
/// A Linux terminal found on the PATH, started with the proxy and certificate variables in its
/// environment.
/// </summary>
public abstract class LxTerminalApplicationProvider : HookableApplicationProvider
{
    private readonly string _executable;
    private readonly string _arguments;
    private readonly string _versionRegex;

    /// <param name="versionRegex">Applied to the output of "--version"; its group "version" is the version.</param>
    protected LxTerminalApplicationProvider(string executable, string arguments, string versionRegex)
    {
        _executable = executable;
        _arguments = arguments;
        _versionRegex = versionRegex;
    }

    /// <summary>
    /// Only on Linux; each candidate on the PATH is kept only if a version can be read from it.
    /// </summary>
    public override async Task<IReadOnlyCollection<HookableApplication>> ReadApplications()
    {
        var result = new List<HookableApplication>();

        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            return result;

        foreach (var path in PExec.WhereExe(_executable)) {
            var version = await PExec.GetExecutableVersion(path, _versionRegex);

            if (version != null)
                result.Add(new HookableApplication(_executable, path, version, "stable", Id));
        }

        return result;
    }

    /// <summary>
    /// Certificate, proxy and custom variables are set in that order, so custom ones win.
    /// </summary>
    public override Task<HookableApplicationExecutionResult> Execute(HookableApplication application,
                                                                     HookableApplicationRunOptions options)
    {
        var environmentVariableLoader = new ShellEnvironmentVariableLoader(new ShellCertificateDeployer(options.Certificate));

        var processStartInfo = new ProcessStartInfo(application.Path, _arguments) {
            UseShellExecute = false,
            WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        };

        ShellEnvironmentVariableHelper.Update(processStartInfo, environmentVariableLoader.AddCertificateVariables());
        ShellEnvironmentVariableHelper.Update(processStartInfo, environmentVariableLoader.AddProxyVariables(
                                                  options.Address.ToString(), options.Port));
        ShellEnvironmentVariableHelper.Update(processStartInfo, options.CustomEnvironmentVariables);

        if (Process.Start(processStartInfo) == null)
            return Task.FromResult(new HookableApplicationExecutionResult(false, $"Failed to start {_executable}"));

        return Task.FromResult(new HookableApplicationExecutionResult(true, null));
    }
}
