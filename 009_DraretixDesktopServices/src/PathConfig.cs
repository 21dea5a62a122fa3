namespace Draretix.Desktop.Services;

public static class PathConfig
{
    /// <summary>
    /// The fallback holds an unexpanded %appdata% token, so callers must expand it before use.
    /// </summary>
    public static string RootDirectory { get; } =
        Environment.GetEnvironmentVariable("DRARETIX_DESKTOP_DATA")
        ?? "%appdata%/Draretix Desktop/.config";

    static PathConfig()
    {
        // Runs before the first use of RootDirectory, so the curl temp path always sits under the
        // expanded root.
        Environment.SetEnvironmentVariable("DRARETIX_CURL_TEMP_DATA", Path.Combine(Environment.ExpandEnvironmentVariables(RootDirectory), "curl-temp-data"));
    }
}
