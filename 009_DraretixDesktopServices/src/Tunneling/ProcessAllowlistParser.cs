/*
 * Turns user-entered process entries into a list of bare, lower-case executable names with no
 * duplicates. Null input, or input with only blank entries, gives an empty list.
 */
namespace Draretix.Desktop.Services.Tunneling;

/// <summary>
/// Normalises the workspace-level process-allowlist text (one executable name per line, as
/// typed by the user) into the de-duplicated list handed to the capture layer. Kept free of
/// any platform dependency so the view-model can run it in tests without touching the
/// privileged helper.
/// </summary>
public static class ProcessAllowlistParser
{
    /// <summary>
    /// Each non-blank line is trimmed and lower-cased; a directory prefix and a trailing
    /// <c>.exe</c> are stripped so users can paste either <c>C:\Program.exe</c> or
    /// <c>program.exe</c>. Duplicates (case-insensitive) are removed.
    /// </summary>
    public static List<string> Parse(IEnumerable<string>? entries)
    {
        var result = new List<string>();

        if (entries is null)
            return result;

        foreach (var entry in entries)
        {
            var name = Normalize(entry);

            if (name.Length == 0)
                continue;

            // The Contains check is ordinal, but every name has already been lower-cased, so
            // "Foo.exe" and "FOO" collapse to one entry "foo", kept where it first appeared.
            if (!result.Contains(name))
                result.Add(name);
        }

        return result;
    }

    private static string Normalize(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return string.Empty;

        var trimmed = raw.Trim();
        // Path.GetFileName splits on the current platform's separators, so on Windows "
        // C:\Tools\Foo.EXE " ends up as "foo".
        var fileName = Path.GetFileName(trimmed);

        if (!string.IsNullOrEmpty(fileName))
            trimmed = fileName;

        // Only a trailing ".exe" is removed, so "tool.app" stays "tool.app".
        if (trimmed.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            trimmed = trimmed[..^4];

        return trimmed.ToLowerInvariant();
    }
}
