/*
 * Turns a full executable path into a process name by keeping only the file name and dropping a
 * trailing .exe in any letter case, so C:\Tools\App.EXE becomes App.
 */
using System;
using System.IO;

namespace Draretix.Desktop.Services._Utils;

public static class ProcessNameHelper
{
    public static string GetProcessName(string processFullPath)
    {
        var processName = Path.GetFileName(processFullPath);

        if (processName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) {
            processName = processName[..^4];
        }

        return processName;
    }
}
