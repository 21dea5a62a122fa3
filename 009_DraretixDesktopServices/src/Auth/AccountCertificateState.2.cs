/*
 * Holds an immutable snapshot of a certificate check: the certificate, product id and product
 * name. A null certificate marks the state as invalid.
 */
using System.Security.Cryptography.X509Certificates;
using Draretix.Desktop.Services.Auth.Models;


namespace Draretix.Desktop.Services.Auth
{
    public class AccountCertificateState
    {
        public AccountCertificateState(X509Certificate2? certificate, Guid productId, string? productName)
        {
            Certificate = certificate;
            ProductId = productId;
            ProductName = productName;
        }

        public bool Valid => Certificate != null;

        public X509Certificate2? Certificate { get; }

        public Guid ProductId { get; }

        public string? ProductName { get; }

        /// <summary>
        /// Creates a new instance on each access, with a null certificate, an empty GUID and no
        /// name.
        /// </summary>
        public static AccountCertificateState Empty => new AccountCertificateState(null, default, null);

        /// <summary>
        /// Builds a new license info from the product name on each read, or returns null when no
        /// name was set.
        /// </summary>
        public LicenseInfo? LicenseInfo {
            get {
                if (ProductName != null)
                    return new LicenseInfo(ProductName);
                
                return null;
            }
        }
    }
}
