/*
 * Lists candidate Google Chrome executable paths per operating system for the Chromium base to
 * launch. As an iterator, it probes the disk only when enumerated and yields candidates in the
 * order written, each tagged "stable".
 */
using System.Runtime.InteropServices;

namespace Draretix.Desktop.Launcher.Providers.Implementation;

public class GoogleChromeApplicationProvider : ChromiumApplicationProvider
{
    protected override IEnumerable<PathMapItem> GetPathMapItems()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            // Both Linux candidates sit in the same /opt folder under different file names.
            yield return new PathMapItem("/opt/google/chrome/chrome", "stable");
            yield return new PathMapItem("/opt/google/chrome/google-chrome", "stable");
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // Fixed Windows locations are yielded unchecked, unlike the folder scan below.
            yield return new PathMapItem(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Google", "Chrome",
                             "Application", "chrome.exe"), "stable");

            yield return new PathMapItem(
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Google", "Chrome",
                    "Application", "chrome.exe"), "stable");

            // Each direct subfolder is probed for chrome.exe. Only subfolders holding the file are
            // yielded, and a missing folder adds nothing.
            var userInstallFolder = Environment.ExpandEnvironmentVariables("%appdata%/Navigateurs");

            if (Directory.Exists(userInstallFolder))
            {
                var applications = new DirectoryInfo(userInstallFolder).EnumerateDirectories();

                foreach (var application in applications)
                {
                    var candidatePath = Path.Combine(application.FullName, "chrome.exe");

                    if (!File.Exists(candidatePath))
                        continue;

                    yield return new PathMapItem(candidatePath, "stable");
                }
            }
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            yield return new PathMapItem(
                "/Applications/Google Chrome.app/Contents/MacOS/Google Chrome", "stable");
        }
    }

    public GoogleChromeApplicationProvider() : base("Google Chrome")
    {
    }
}
