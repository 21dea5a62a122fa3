namespace Draretix.Desktop.Launcher.Utils;

/// <summary>
/// The launcher's embedded files (Utils/Files/*).
/// </summary>
internal static class Files
{
    /// <summary>
    /// Firefox user.js template; @@Default_Host@@ and @@Default_Port@@ stand for the proxy.
    /// </summary>
    internal static string user
    {
        get
        {
            using var reader = new StreamReader(Open("user.js"));
            return reader.ReadToEnd();
        }
    }

    /// <summary>
    /// Zip archive meant to hold certutil.exe, unpacked on Windows only. Placeholder: the tool is not
    /// shipped here, so the archive is empty and on Windows the Firefox provider reports that the
    /// certificate could not be installed.
    /// </summary>
    internal static byte[] certutil
    {
        get
        {
            using var stream = Open("certutil.zip");
            using var memoryStream = new MemoryStream();
            stream.CopyTo(memoryStream);
            return memoryStream.ToArray();
        }
    }

    private static Stream Open(string name)
    {
        return typeof(Files).Assembly.GetManifestResourceStream("Draretix.Desktop.Launcher.Files." + name)!;
    }
}
