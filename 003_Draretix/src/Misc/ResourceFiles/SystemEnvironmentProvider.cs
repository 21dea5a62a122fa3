namespace Draretix.Misc.ResourceFiles;

/// <summary>
/// Expands environment variables in paths. %appdata% falls back to the user's application data
/// folder where the variable is not set (Linux, macOS).
/// </summary>
public class SystemEnvironmentProvider
{
    public string ExpandEnvironmentVariables(string path)
    {
        if (Environment.GetEnvironmentVariable("APPDATA") == null)
            path = path.Replace("%appdata%", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                StringComparison.OrdinalIgnoreCase);

        return Environment.ExpandEnvironmentVariables(path);
    }
}
