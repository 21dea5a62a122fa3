using System.Security.Cryptography.X509Certificates;

namespace Draretix.Misc.IpUtils;

public static class CertificateExtensions
{
    /// <summary>
    /// True when the certificate's basic constraints mark it as a certificate authority.
    /// </summary>
    public static bool IsCa(this X509Certificate2 certificate)
    {
        return certificate.Extensions.OfType<X509BasicConstraintsExtension>()
            .Any(e => e.CertificateAuthority);
    }
}
