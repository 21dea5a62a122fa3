namespace Draretix.Desktop.Services;

public static class PathConfig
{
    /// <summary>
    /// DRARETIX_DESKTOP_DATA may hold environment variables, so callers must expand it before use.
    /// The fallback is the user's application data folder (%appdata% on Windows).
    /// </summary>
    public static string RootDirectory { get; } =
        Environment.GetEnvironmentVariable("DRARETIX_DESKTOP_DATA")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Draretix Desktop/.config");

    static PathConfig()
    {
        // Runs before the first use of RootDirectory, so the curl temp path always sits under the
        // expanded root.
        Environment.SetEnvironmentVariable("DRARETIX_CURL_TEMP_DATA", Path.Combine(Environment.ExpandEnvironmentVariables(RootDirectory), "curl-temp-data"));
    }
}
