/*
 * Builds a self-signed RSA root CA certificate and returns it as PKCS#12.
 * CertificateBuilderOptions carries the subject fields, key size, lifetime and export password,
 * and CertificateBuilder.CreateSelfSigned turns them into bytes holding both the certificate and
 * its private key. Blank or whitespace subject fields are left out of the name, while the common
 * name is always added.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Draretix.Certificates
{
    public class CertificateBuilderOptions
    {
        public CertificateBuilderOptions(string commonName)
        {
            CommonName = commonName;
        }

        public string CommonName { get; }

        /// <summary>
        /// Lifetime in days from the current moment: with 3650, notBefore is a day back and
        /// notAfter is notBefore plus 3651 days, so validity ends 3650 days from now.
        /// </summary>
        public int DaysBeforeExpiration { get; set; } = 3650;

        public int KeySize { get; set; } = 2048;

        /// <summary>
        /// Null: the PKCS#12 has no password.
        /// </summary>
        public string? P12Password { get; set; }

        public string? Organization { get; set; }

        public string? OrganizationUnit { get; set; }

        public string? Locality { get; set; }

        public string? State { get; set; }

        public string? Country { get; set; }
    }

    /// <summary>
    /// Makes a self-signed root CA (RSA, SHA-256).
    /// </summary>
    public class CertificateBuilder
    {
        private readonly CertificateBuilderOptions _options;

        public CertificateBuilder(CertificateBuilderOptions options)
        {
            _options = options;
        }

        /// <summary>
        /// The CA certificate and its key as PKCS#12.
        /// </summary>
        public byte[] CreateSelfSigned()
        {
            // Parts are added in call order, so the name reads country first and common name last.
            var subject = new X500DistinguishedNameBuilder();

            if (!string.IsNullOrWhiteSpace(_options.Country))
                subject.AddCountryOrRegion(_options.Country);

            if (!string.IsNullOrWhiteSpace(_options.State))
                subject.AddStateOrProvinceName(_options.State);

            if (!string.IsNullOrWhiteSpace(_options.Locality))
                subject.AddLocalityName(_options.Locality);

            if (!string.IsNullOrWhiteSpace(_options.Organization))
                subject.AddOrganizationName(_options.Organization);

            if (!string.IsNullOrWhiteSpace(_options.OrganizationUnit))
                subject.AddOrganizationalUnitName(_options.OrganizationUnit);

            subject.AddCommonName(_options.CommonName);

            using var key = RSA.Create(_options.KeySize);

            var request = new CertificateRequest(subject.Build(), key, HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1);

            // Marks it as a CA with no path length limit (the 0 is ignored because the constraint
            // flag is false), as a critical extension.
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(
                X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign | X509KeyUsageFlags.DigitalSignature, true));
            request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));

            // Backdating by a day keeps the certificate valid for a verifier whose clock runs
            // slightly behind.
            var notBefore = DateTimeOffset.UtcNow.AddDays(-1);

            using var certificate = request.CreateSelfSigned(notBefore, notBefore.AddDays(_options.DaysBeforeExpiration + 1));

            // The exported bytes carry the private key; they stay readable after key and
            // certificate are disposed.
            return certificate.Export(X509ContentType.Pkcs12, _options.P12Password);
        }
    }
}
