namespace Draretix.Misc.ResourceFiles;

/// <summary>
/// Where the user's default CA certificate (PKCS#12) is kept.
/// </summary>
public static class DraretixSecurity
{
    /// <summary>
    /// Under the desktop data root (DRARETIX_DESKTOP_DATA, else its %appdata% default); not yet
    /// expanded.
    /// </summary>
    public static string DefaultCertificatePath { get; } =
        Path.Combine(Environment.GetEnvironmentVariable("DRARETIX_DESKTOP_DATA") != null
            ? "%DRARETIX_DESKTOP_DATA%"
            : "%appdata%/Draretix Desktop/.config", "certificates", "default-ca.p12");

    /// <summary>
    /// Writes the PKCS#12 bytes at the (expanded) path, creating its folder.
    /// </summary>
    public static void SetDefaultCertificateForUser(byte[] pkcs12, SystemEnvironmentProvider environmentProvider, string path)
    {
        var fullPath = environmentProvider.ExpandEnvironmentVariables(path);

        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        File.WriteAllBytes(fullPath, pkcs12);
    }
}
