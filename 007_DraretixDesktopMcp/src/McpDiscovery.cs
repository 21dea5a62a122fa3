/*
 * Writes a JSON discovery file named mcp.json in the expanded root directory. It advertises the
 * endpoint URL built from the first listening URL, together with the process id, start time, a
 * version taken from the environment and a ready-made command for adding the server. Delete
 * removes the file. Both methods swallow errors: Write traces a warning and returns null, and
 * Delete ignores failures.
 */
using System.Diagnostics;
using System.Text.Encodings.Web;
using System.Text.Json;
using Draretix.Desktop.Services;

namespace Draretix.Desktop.Mcp;

public static class McpDiscovery
{
    public static string FilePath => Path.Combine(
        Environment.ExpandEnvironmentVariables(PathConfig.RootDirectory), "mcp.json");

    /// <returns>The discovery file path, or null when no usable URL was supplied or the file could not be written (the error is traced).</returns>
    public static string? Write(IEnumerable<string> listeningUrls, string path = "/mcp")
    {
        try
        {
            // Only the first URL is used, and trailing slashes are trimmed so that appending
            // "/mcp" never produces a double slash.
            var root = listeningUrls.FirstOrDefault()?.TrimEnd('/');
            if (root == null)
                return null;

            var doc = new
            {
                url = root + path,
                pid = Environment.ProcessId,
                startedAt = Process.GetCurrentProcess().StartTime.ToUniversalTime(),
                draretixVersion = Environment.GetEnvironmentVariable("DraretixDesktopVersion"),
                hint = $"claude mcp add --transport http draretix {root}{path}"
            };

            var file = FilePath;
            // Creates the directory first, because File.WriteAllText fails when it does not exist.
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, JsonSerializer.Serialize(doc, new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            }));
            return file;
        }
        catch (Exception ex)
        {
            Trace.TraceWarning($"Could not write MCP discovery file: {ex}");
            return null;
        }
    }

    public static void Delete()
    {
        // Best effort: a missing file or a failed delete is silently ignored.
        try { if (File.Exists(FilePath)) File.Delete(FilePath); } catch { }
    }
}
