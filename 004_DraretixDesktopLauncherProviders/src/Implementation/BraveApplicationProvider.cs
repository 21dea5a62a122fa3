/*
 * Lists candidate Brave executable paths per operating system for the Chromium base, which
 * supplies the launch arguments. GetPathMapItems is an iterator, so its platform checks and disk
 * probes run only when a caller enumerates it. Candidates come out in the order written, each
 * tagged "stable".
 */
using System.Runtime.InteropServices;

namespace Draretix.Desktop.Launcher.Providers.Implementation;

public class BraveApplicationProvider : ChromiumApplicationProvider
{
    public BraveApplicationProvider() : base("Brave")
    {
    }

    protected override IEnumerable<PathMapItem> GetPathMapItems()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            yield return new PathMapItem("/opt/brave.com/brave/brave", "stable");
            yield return new PathMapItem("/usr/bin/brave-browser", "stable");
            yield return new PathMapItem("/usr/bin/brave", "stable");
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // The three fixed Windows locations are yielded without checking that the file exists.
            yield return new PathMapItem(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                             "BraveSoftware", "Brave-Browser", "Application", "brave.exe"), "stable");

            yield return new PathMapItem(
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "BraveSoftware",
                    "Brave-Browser", "Application", "brave.exe"), "stable");

            yield return new PathMapItem(
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BraveSoftware",
                    "Brave-Browser", "Application", "brave.exe"), "stable");

            // Each direct subfolder of this folder is probed for brave.exe. A missing folder adds
            // nothing, and only subfolders that actually hold the file are yielded, after the
            // fixed paths.
            var userInstallFolder = Environment.ExpandEnvironmentVariables("%appdata%/Navigateurs");

            if (Directory.Exists(userInstallFolder))
            {
                var applications = new DirectoryInfo(userInstallFolder).EnumerateDirectories();

                foreach (var application in applications)
                {
                    var candidatePath = Path.Combine(application.FullName, "brave.exe");

                    if (File.Exists(candidatePath))
                        yield return new PathMapItem(candidatePath, "stable");
                }
            }
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            yield return new PathMapItem("/Applications/Brave Browser.app/Contents/MacOS/Brave Browser", "stable");
        }
    }
}
