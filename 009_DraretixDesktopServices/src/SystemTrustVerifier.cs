using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Draretix.Certificates;

namespace Draretix.Desktop.Services
{
    public static class SystemTrustVerifier
    {
        /// <summary>
        /// Only these two directory layouts are checked for the file. Other distributions rely on
        /// the store lookup below.
        /// </summary>
        private static readonly string[] LinuxAnchorDirectories = new[]
        {
            "/usr/local/share/ca-certificates",  // Debian / Ubuntu / Mint
            "/etc/pki/ca-trust/source/anchors",  // RHEL / Fedora / CentOS / Rocky
        };

        public static bool IsTrustedBySystem(X509Certificate2 certificate, CertificateAuthorityManager certificateAuthorityManager)
        {
            // Off Linux, the CertificateAuthorityManager alone decides.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                return IsTrustedByLinuxSystem(certificate);

            return certificateAuthorityManager.IsCertificateInstalled(certificate);
        }

        private static bool IsTrustedByLinuxSystem(X509Certificate2 certificate)
        {
            // Our own installs land as draretix-<thumbprint>.crt ;
            // that's checkable directly without a root elevation.
            var expectedFileName = "draretix-" + certificate.Thumbprint + ".crt";

            foreach (var anchorDir in LinuxAnchorDirectories) {
                if (File.Exists(Path.Combine(anchorDir, expectedFileName)))
                    return true;
            }

            // CAs installed by other tools won't match our filename — fall back to the
            // LocalMachine Root store, which is readable without elevation.
            try {
                using var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadOnly);

                // validOnly: false counts expired or otherwise invalid certificates as present.
                // Matching is by thumbprint only.
                return store.Certificates.Find(
                    X509FindType.FindByThumbprint,
                    certificate.Thumbprint,
                    validOnly: false).Count > 0;
            }
            catch
            {
                // Any failure opening or reading the store reports untrusted instead of throwing.
                return false;
            }
        }
    }
}
