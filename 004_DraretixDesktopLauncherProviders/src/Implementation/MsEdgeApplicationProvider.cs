/*
 * Lists candidate Microsoft Edge executable paths per operating system for the Chromium base to
 * launch. As an iterator, it probes the disk only when enumerated and yields candidates in the
 * order written, each tagged "stable".
 */
using System.Runtime.InteropServices;

namespace Draretix.Desktop.Launcher.Providers.Implementation;

public class MsEdgeApplicationProvider : ChromiumApplicationProvider
{
    public MsEdgeApplicationProvider() : base("Microsoft Edge")
    {
    }

    protected override IEnumerable<PathMapItem> GetPathMapItems()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            // The Linux candidates are the /opt install and a /usr/bin name.
            yield return new PathMapItem("/opt/microsoft/msedge/msedge", "stable");
            yield return new PathMapItem("/usr/bin/microsoft-edge", "stable");
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // Fixed Windows locations are yielded unchecked, unlike the folder scan below.
            yield return new PathMapItem(
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft", "Edge",
                    "Application", "msedge.exe"), "stable");

            yield return new PathMapItem(
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft", "Edge",
                    "Application", "msedge.exe"), "stable");

            // Each direct subfolder is probed for msedge.exe. Only subfolders holding the file are
            // yielded, and a missing folder adds nothing.
            var userInstallFolder = Environment.ExpandEnvironmentVariables("%appdata%/Navigateurs");

            if (Directory.Exists(userInstallFolder))
            {
                var applications = new DirectoryInfo(userInstallFolder).EnumerateDirectories();

                foreach (var application in applications)
                {
                    var candidatePath = Path.Combine(application.FullName, "msedge.exe");

                    if (!File.Exists(candidatePath))
                        continue;

                    yield return new PathMapItem(candidatePath, "stable");
                }
            }
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            yield return new PathMapItem(
                "/Applications/Microsoft Edge.app/Contents/MacOS/Microsoft Edge", "stable");
        }
    }
}
