/*
 * Creates self-signed CA certificates from a CertificateCreationModel, installs one as the user's
 * default and current CA, and detects whether the configured CA is the certificate embedded in the
 * program. CreateAndApplyCertificate chains the steps in order: build PKCS#12 bytes, write them to
 * the default path, and load them back into the settings. It then publishes the updated settings
 * and asks the certificate authority manager for trust only if the system does not already trust
 * the certificate. Settings are always read as the first value of the setting manager's
 * observable.
 */
using System.Reactive.Linq;
using Draretix.Certificates;
using Draretix.Core;
using Draretix.Misc.ResourceFiles;

namespace Draretix.Desktop.Services
{
    public class CertificateManagement
    {
        private readonly CertificateAuthorityManager _certificateAuthorityManager;
        private readonly DraretixSettingManager _settingManager;

        public CertificateManagement(DraretixSettingManager settingManager, CertificateAuthorityManager certificateAuthorityManager)
        {
            _settingManager = settingManager;
            _certificateAuthorityManager = certificateAuthorityManager;
        }

        public CertificateCreationModel CreateDefaultModel()
        {
            // The empty common name leaves this model invalid under its Required attribute until
            // one is supplied.
            return new CertificateCreationModel(
                "",
                395,
                string.Empty,
                2048 // Apple disallow certificates with key size > 2048 (e.g. 4096) to be installed on mobile device
            );
        }

        public CertificateCreationModel CreateRecommendedModel()
        {
            var machineName = Environment.MachineName;
            var commonName = "Draretix Root CA - " + machineName;

            // Ensure the CN is not too long
            if (commonName.Length > 64)
                commonName = commonName.Substring(0, 64);

            return new CertificateCreationModel(
                commonName,
                3650,
                string.Empty,
                2048)
            {
                Organization = "Draretix"
            };
        }

        public byte[] CreateSelfSignedCertificate(CertificateCreationModel model)
        {
            var certBuilderOption = new CertificateBuilderOptions(model.CommonName)
            {
                DaysBeforeExpiration = model.ValidityDays,
                KeySize = model.KeySize,
            };

            // Blank or whitespace-only inputs are skipped, leaving CertificateBuilderOptions at
            // its own defaults for those fields.
            if (! string.IsNullOrWhiteSpace(model.Password))
                certBuilderOption.P12Password = model.Password;

            if (! string.IsNullOrWhiteSpace(model.Organization))
                certBuilderOption.Organization = model.Organization;

            if (!string.IsNullOrWhiteSpace(model.OrganizationUnit))
                certBuilderOption.OrganizationUnit = model.OrganizationUnit;

            if (!string.IsNullOrWhiteSpace(model.Locality))
                certBuilderOption.Locality = model.Locality;

            if (!string.IsNullOrWhiteSpace(model.State))
                certBuilderOption.State = model.State;

            // Country is upper-cased, e.g. "fr" becomes "FR".
            if (!string.IsNullOrWhiteSpace(model.Country))
                certBuilderOption.Country = model.Country.ToUpperInvariant();
            
            return new CertificateBuilder(certBuilderOption).CreateSelfSigned();
        }

        public async Task<bool> IsUsingDefaultCertificate()
        {
            try
            {
                var draretixSetting = await _settingManager.ProvidedObservable.FirstAsync();

                // Any failure, such as a missing setting or certificate, reports false instead of
                // throwing.
                return IsBuiltinDefaultCertificate(draretixSetting.StartupSetting.CaCertificate.GetX509Certificate());
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The embedded certificate's hash is computed once, on first use. Null means the
        /// certificate could not be loaded, and then no certificate counts as the built-in one.
        /// </summary>
        private static readonly Lazy<string?> EmbeddedCertificateSha256 =
            new(ComputeEmbeddedCertificateSha256);

        public static bool IsBuiltinDefaultCertificate(System.Security.Cryptography.X509Certificates.X509Certificate2 certificate)
        {
            var knownHash = EmbeddedCertificateSha256.Value;
            if (knownHash is null)
                return false;

            var hash = System.Security.Cryptography.SHA256.HashData(certificate.RawData);
            // Comparing SHA-256 hashes of the raw certificate bytes as hex, case-insensitively,
            // identifies the exact certificate rather than one with the same subject.
            return string.Equals(Convert.ToHexString(hash), knownHash, StringComparison.OrdinalIgnoreCase);
        }

        private static string? ComputeEmbeddedCertificateSha256()
        {
            try
            {
                using var cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(
                    FileStore.Draretix, "<embedded-certificate-password>");
                return Convert.ToHexString(
                    System.Security.Cryptography.SHA256.HashData(cert.RawData));
            }
            catch
            {
                return null;
            }
        }

        public async Task<bool> CreateAndApplyCertificate(CertificateCreationModel model)
        {
            _ = DraretixSharedSetting.RunningVersion;

            var environmentProvider = new SystemEnvironmentProvider();

            var certPath = environmentProvider.ExpandEnvironmentVariables(
                DraretixSecurity.DefaultCertificatePath);

            byte[] pkcs12Bytes = CreateSelfSignedCertificate(model);

            // Always writes the canonical known-path file.
            DraretixSecurity.SetDefaultCertificateForUser(pkcs12Bytes, environmentProvider,
                DraretixSecurity.DefaultCertificatePath);

            var settings = await _settingManager.ProvidedObservable.FirstAsync();

            // The reloaded certificate replaces the CA in the current settings, and Update
            // publishes the changed settings.
            settings.StartupSetting.SetCaCertificate(Certificate.LoadFromPkcs12(certPath));

            _settingManager.Update(settings);

            var x509Cert = settings.StartupSetting.CaCertificate.GetX509Certificate();

            // Checking trust before installing avoids a prompt for a certificate that is already
            // trusted. The final check returns false if trust still does not hold.
            if (SystemTrustVerifier.IsTrustedBySystem(x509Cert, _certificateAuthorityManager))
                return true;

            // Prompt the OS credential dialog to request trust.
            await _certificateAuthorityManager.InstallCertificate(x509Cert);

            // Re-check whether the user accepted.
            return SystemTrustVerifier.IsTrustedBySystem(x509Cert, _certificateAuthorityManager);
        }
    }
}
