namespace Draretix.Desktop.Launcher.Utils;

/// <summary>
/// The environment variables that send a shell's tools through the proxy and make them trust its
/// CA certificate.
/// </summary>
public class ShellEnvironmentVariableLoader
{
    private static readonly string[] CertificateVariableNames = {
        "SSL_CERT_FILE", "REQUESTS_CA_BUNDLE", "CURL_CA_BUNDLE", "NODE_EXTRA_CA_CERTS", "GIT_SSL_CAINFO"
    };

    private static readonly string[] ProxyVariableNames = {
        "HTTP_PROXY", "HTTPS_PROXY", "http_proxy", "https_proxy"
    };

    private readonly ShellCertificateDeployer _certificateDeployer;

    public ShellEnvironmentVariableLoader(ShellCertificateDeployer certificateDeployer)
    {
        _certificateDeployer = certificateDeployer;
    }

    /// <summary>
    /// Writes the certificate file; each variable gets its path.
    /// </summary>
    public Dictionary<string, string> AddCertificateVariables()
    {
        var certificatePath = _certificateDeployer.Deploy();

        return CertificateVariableNames.ToDictionary(name => name, _ => certificatePath);
    }

    /// <summary>
    /// Each variable gets http://address:port; an IPv6 address is put in brackets.
    /// </summary>
    public Dictionary<string, string> AddProxyVariables(string address, int port)
    {
        var host = address.Contains(':') ? $"[{address}]" : address;
        var proxyUrl = $"http://{host}:{port}";

        return ProxyVariableNames.ToDictionary(name => name, _ => proxyUrl);
    }
}
