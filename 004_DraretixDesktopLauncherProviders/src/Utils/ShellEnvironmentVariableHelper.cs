using System.Diagnostics;

namespace Draretix.Desktop.Launcher.Utils;

public static class ShellEnvironmentVariableHelper
{
    /// <summary>
    /// Sets each variable on the process to start, replacing a value already there; null sets
    /// nothing.
    /// </summary>
    public static void Update(ProcessStartInfo processStartInfo, IEnumerable<KeyValuePair<string, string>>? variables)
    {
        if (variables == null)
            return;

        foreach (var (name, value) in variables)
            processStartInfo.Environment[name] = value;
    }
}
