/*
 * Lists certificates from the current user's personal store that have a private key, optionally
 * only CA certificates, as thumbprint and subject-name pairs.
 */
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Draretix.Desktop.Services.Models;
using Draretix.Misc.IpUtils;

namespace Draretix.Desktop.Services;

public class SystemService
{
    public List<CertificateOnStore> GetStoreCertificates(bool caOnly)
    {
        var certificates = new List<CertificateOnStore>();

        // The store is opened read-only and disposed when the method returns.
        using var currentUserStore = new X509Store(StoreLocation.CurrentUser);
        currentUserStore.Open(OpenFlags.ReadOnly);

        foreach (var cert in currentUserStore.Certificates) {
            // A certificate without a private key is skipped even when caOnly is false.
            if (!cert.HasPrivateKey)
                continue;

            if (caOnly && !cert.IsCa())
                continue;

            certificates.Add(new CertificateOnStore(
                cert.Thumbprint,
                cert.SubjectName.Name
            ));
        }

        return certificates;
    }
}
