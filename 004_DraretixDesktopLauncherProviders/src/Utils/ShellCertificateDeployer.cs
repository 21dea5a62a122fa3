namespace Draretix.Desktop.Launcher.Utils;

/// <summary>
/// Writes the proxy's CA certificate to a file that shell tools can be pointed at.
/// </summary>
public class ShellCertificateDeployer
{
    private readonly byte[] _pemCertificate;

    public ShellCertificateDeployer(byte[] pemCertificate)
    {
        _pemCertificate = pemCertificate;
    }

    public static string CertificatePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), ".draretix", "certificates",
        "draretix-ca.pem");

    /// <summary>
    /// Writes (or rewrites) the certificate and returns its full path.
    /// </summary>
    public string Deploy()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(CertificatePath)!);
        File.WriteAllBytes(CertificatePath, _pemCertificate);

        return CertificatePath;
    }
}
