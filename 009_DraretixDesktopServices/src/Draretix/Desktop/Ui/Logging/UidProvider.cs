/*
 * Keeps a per-installation GUID in uid.txt under the expanded root directory and caches it in a
 * static field after the first call. The file's creation time doubles as the install date.
 */
using System;
using System.IO;
using Draretix.Desktop.Services;

namespace Draretix.Desktop.Ui.Logging;

public static class UidProvider
{
    private static string? _current;

    private static readonly object _lock = new();

    public static string Current()
    {
        if (_current is not null) return _current;

        lock (_lock)
        {
            string guid = Guid.NewGuid().ToString();

            var rootDirectory = Environment.ExpandEnvironmentVariables(PathConfig.RootDirectory ?? "");

            Directory.CreateDirectory(rootDirectory);

            var uidPath = Path.Combine(rootDirectory, "uid.txt");

            string? existing = null;

            // A missing file or text that is not a valid GUID is overwritten with a fresh GUID;
            // otherwise the stored text is reused.
            if (!File.Exists(uidPath) || !Guid.TryParse(existing = File.ReadAllText(uidPath), out _))
                File.WriteAllText(uidPath, guid);
            else
                guid = existing;

            return _current = guid;
        }
    }

    public static DateTime GetInstallDate()
    {
        var rootDirectory = Environment.ExpandEnvironmentVariables(PathConfig.RootDirectory ?? "");

        Directory.CreateDirectory(rootDirectory);

        var uidPath = new FileInfo(Path.Combine(rootDirectory, "uid.txt"));

        // With no uid file yet, a date six months before now is reported.
        if (!uidPath.Exists)
            return DateTime.Now.AddMonths(-6);

        return uidPath.CreationTime;
    }
}
