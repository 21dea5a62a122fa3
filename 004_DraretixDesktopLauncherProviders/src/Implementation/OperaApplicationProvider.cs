/*
 * Lists candidate Opera executable paths per operating system for the Chromium base. Candidates
 * are yielded lazily, in the order written, each tagged "stable".
 */
using System.Runtime.InteropServices;

namespace Draretix.Desktop.Launcher.Providers.Implementation;

public class OperaApplicationProvider : ChromiumApplicationProvider
{
    public OperaApplicationProvider() : base("Opera")
    {
    }

    protected override IEnumerable<PathMapItem> GetPathMapItems()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            // There are three Linux candidates: two /usr/bin names and an /opt install.
            yield return new PathMapItem("/usr/bin/opera", "stable");
            yield return new PathMapItem("/usr/bin/opera-stable", "stable");
            yield return new PathMapItem("/opt/opera/opera", "stable");
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // The per-user install under local app data comes before the Program Files locations.
            // None of the Windows paths is checked for existence here.
            yield return new PathMapItem(
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Opera",
                    "opera.exe"), "stable");

            yield return new PathMapItem(
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Opera",
                    "opera.exe"), "stable");

            yield return new PathMapItem(
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Opera",
                    "opera.exe"), "stable");
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            yield return new PathMapItem("/Applications/Opera.app/Contents/MacOS/Opera", "stable");
        }
    }
}
