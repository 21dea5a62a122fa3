using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Serialization;
using Draretix.Certificates;
using Draretix.Misc.ResourceFiles;

namespace Draretix
{
    /// <summary>
    /// A certificate with its private key, kept as PKCS#12.
    /// </summary>
    public class Certificate
    {
        private static readonly object DefaultLock = new();

        private X509Certificate2? _x509Certificate;

        [JsonConstructor]
        public Certificate(byte[] pkcs12, string? password = null)
        {
            Pkcs12 = pkcs12;
            Password = password;
        }

        public byte[] Pkcs12 { get; }

        public string? Password { get; }

        public X509Certificate2 GetX509Certificate()
        {
            return _x509Certificate ??= X509CertificateLoader.LoadPkcs12(Pkcs12, Password,
                X509KeyStorageFlags.Exportable);
        }

        public static Certificate LoadFromPkcs12(string path, string? password = null)
        {
            var certificate = new Certificate(File.ReadAllBytes(path), password);

            // Fails here rather than later when the file is not a PKCS#12 that the password opens.
            certificate.GetX509Certificate();

            return certificate;
        }

        /// <summary>
        /// The proxy's own CA: read from <c>certificates/default-ca.p12</c> under
        /// <paramref name="dataDirectory"/> (default: the data root of
        /// <see cref="DraretixSecurity.DefaultCertificatePath"/>), made and written there the first time.
        /// </summary>
        public static Certificate GetOrCreateDefault(string? dataDirectory = null)
        {
            var environmentProvider = new SystemEnvironmentProvider();

            var path = dataDirectory != null
                ? Path.Combine(dataDirectory, "certificates", "default-ca.p12")
                : environmentProvider.ExpandEnvironmentVariables(DraretixSecurity.DefaultCertificatePath);

            lock (DefaultLock) {
                if (File.Exists(path))
                    return LoadFromPkcs12(path);

                var commonName = "Draretix Root CA - " + Environment.MachineName;

                if (commonName.Length > 64)
                    commonName = commonName.Substring(0, 64);

                var pkcs12 = new CertificateBuilder(new CertificateBuilderOptions(commonName) {
                    Organization = "Draretix"
                }).CreateSelfSigned();

                DraretixSecurity.SetDefaultCertificateForUser(pkcs12, environmentProvider, path);

                if (!OperatingSystem.IsWindows())
                    File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);

                return new Certificate(pkcs12);
            }
        }
    }
}
