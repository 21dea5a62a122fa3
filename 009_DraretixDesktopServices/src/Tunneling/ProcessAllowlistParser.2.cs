/*
 * Turns a sequence of process names or paths into distinct lower-case base names without an ".exe"
 * suffix, keeping first-seen order and dropping null or blank entries. For example,
 * "/usr/bin/Firefox" and " firefox " both normalise to "firefox", so the result holds that name
 * once.
 */
namespace Draretix.Desktop.Services.Tunneling;

using System;
using System.Collections.Generic;
using System.IO;

public static class ProcessAllowlistParser
{
    public static List<string> Parse(IEnumerable<string>? entries)
    {
        var result = new List<string>();
        if (entries == null)
            return result;

        foreach (var entry in entries)
        {
            var normalized = Normalize(entry);
            if (normalized.Length == 0)
                continue;
            // Duplicates are detected after normalisation with an ordinal, case-sensitive
            // List.Contains scan.
            if (!result.Contains(normalized))
                result.Add(normalized);
        }

        return result;
    }

    private static string Normalize(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return string.Empty;

        var name = raw.Trim();

        // Accept a full path ("/usr/bin/firefox", "C:\...\node.exe") and reduce it to the file name.
        var fileName = Path.GetFileName(name);
        // GetFileName returns empty for input that ends in a separator, and in that case the
        // trimmed text is kept as it is.
        if (!string.IsNullOrEmpty(fileName))
            name = fileName;

        // Drop the .exe suffix and lower-case the result.
        if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            name = name[..^4];

        // Lower-casing happens after the suffix is cut, so "Node.EXE" becomes "node".
        return name.ToLowerInvariant();
    }
}
