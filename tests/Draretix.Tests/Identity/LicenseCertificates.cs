/*
 * Builds certificates with the .NET CertificateRequest API for license tests. MakeIssuer creates a
 * self-signed CA on a fresh P-256 key. MakeLicensePem signs a one-year leaf with that issuer and
 * returns it as PEM. The leaf's subject is a new GUID, a dot and a product id, and its own key is
 * dropped after signing.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Draretix.Tests.Identity;

/// <summary>
/// Self-made issuers and license certificates ("accountGuid.productGuid" subject, as ReadCertificate reads it).
/// </summary>
internal static class LicenseCertificates
{
    public const string CommunityProductId = "afbb6e9a-b38b-4c90-979f-edc2674fffcc";

    public static X509Certificate2 MakeIssuer(string subject)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256);
        // The CA flag and KeyCertSign usage, both marked critical, let this certificate sign
        // leaves through Create.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-2), DateTimeOffset.UtcNow.AddYears(2));
    }

    public static string MakeLicensePem(X509Certificate2 issuer, DateTimeOffset notBefore, string productId = CommunityProductId)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest($"CN={Guid.NewGuid()}.{productId}", key, HashAlgorithmName.SHA256);
        // Create needs the issuer to hold its private key, which CreateSelfSigned provides. The
        // serial number is 8 random bytes.
        using var license = request.Create(issuer, notBefore, notBefore.AddYears(1), RandomNumberGenerator.GetBytes(8));
        return license.ExportCertificatePem();
    }
}
