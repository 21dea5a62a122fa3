/*
 * Holds a snapshot of a license certificate read from disk: product id and name, tier, and end of
 * the marker-free window; Valid means a certificate is present.
 */
using System.Security.Cryptography.X509Certificates;
using Draretix.Desktop.Services.Auth.Models;

namespace Draretix.Desktop.Services.Auth;

public class AccountCertificateState
{
    public bool Valid => Certificate is not null;
    
    public X509Certificate2? Certificate { get; }

    public Guid ProductId { get; }

    public string? ProductName { get; }

    public LicenseTier Tier { get; }

    public DateTime? HeaderFreeUntilUtc { get; }

    public bool ShouldAddCommunityHeader(DateTime utcNow) => CommunityHeaderPolicy.ShouldAddHeader(Tier, HeaderFreeUntilUtc, utcNow);

    /// <summary>
    /// A new instance on every access, with no certificate, an empty product id, tier None and no
    /// end date, so the marker always applies.
    /// </summary>
    public static AccountCertificateState Empty => new (null!, default, null!);

    /// <summary>
    /// Leaves tier None and no end date, so states built this way always add the marker.
    /// </summary>
    public AccountCertificateState(X509Certificate2 certificate, Guid productId, string productName)
        : this(certificate, productId, productName, LicenseTier.None, null)
    { }

    public AccountCertificateState(
        X509Certificate2 certificate,
        Guid productId,
        string productName,
        LicenseTier tier,
        DateTime? headerFreeUntilUtc)
    {
        Certificate = certificate;
        ProductId = productId;
        ProductName = productName;
        Tier = tier;
        HeaderFreeUntilUtc = headerFreeUntilUtc;
    }

    /// <summary>
    /// Null whenever there is no product name, as for Empty.
    /// </summary>
    public LicenseInfo? LicenseInfo => ProductName is not null ? new(ProductName) : null;
}
