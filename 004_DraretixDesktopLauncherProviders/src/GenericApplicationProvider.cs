using System.Runtime.InteropServices;
using System.Text.Json;
using Draretix.Desktop.Launcher.Providers;
using Draretix.Desktop.Launcher.Utils;

namespace Draretix.Desktop.Launcher;

/// <summary>
/// An application installed at one of a few known paths and started with command line arguments.
/// </summary>
public abstract class GenericApplicationProvider : HookableApplicationProvider
{
    private const string VersionRegex = @"(?<version>\d+(\.\d+)+)";

    protected GenericApplicationProvider(string applicationName)
    {
        ApplicationName = applicationName;
    }

    public string ApplicationName { get; }

    protected abstract IEnumerable<PathMapItem> GetPathMapItems();

    protected abstract IEnumerable<string> GetCommandLineArgs(HookableApplication application,
                                                              HookableApplicationRunOptions options);

    /// <summary>
    /// One entry per existing path whose version can be read; a path found twice is listed once.
    /// </summary>
    public override async Task<IReadOnlyCollection<HookableApplication>> ReadApplications()
    {
        var result = new List<HookableApplication>();

        foreach (var pathMapItem in GetPathMapItems().DistinctBy(p => p.Path)) {
            if (!File.Exists(pathMapItem.Path))
                continue;

            var version = await ReadVersion(pathMapItem.Path);

            if (version == null)
                continue;

            result.Add(new HookableApplication(ApplicationName, pathMapItem.Path, version, pathMapItem.Channel, Id));
        }

        return result;
    }

    /// <summary>
    /// On Windows a browser given --version starts instead of printing it, so the file version is
    /// read through PowerShell there.
    /// </summary>
    private static async Task<string?> ReadVersion(string path)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return await PExec.GetExecutableVersion(path, VersionRegex);

        var json = await PExec.RunAndGetStdout("powershell",
            $"-NoProfile -Command \"(Get-Command '{path}') | Select-Object Version | ConvertTo-Json\"", 10, true);

        if (json == null)
            return null;

        try {
            return JsonSerializer.Deserialize<VersionContainer>(json)?.Version.GetFlatVersion();
        }
        catch (JsonException) {
            return null;
        }
    }

    public override Task<HookableApplicationExecutionResult> Execute(HookableApplication application,
                                                                     HookableApplicationRunOptions options)
    {
        var arguments = string.Join(" ", GetCommandLineArgs(application, options));

        if (!PExec.Launch(application.Path, arguments))
            return Task.FromResult(new HookableApplicationExecutionResult(false, $"Unable to launch {ApplicationName}."));

        return Task.FromResult(new HookableApplicationExecutionResult(true, null));
    }
}
