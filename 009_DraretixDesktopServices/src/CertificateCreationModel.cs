/*
 * Holds the inputs for a self-signed certificate, with data-annotation limits a validator can
 * check. These are a required common name of at most 64 characters, 1 to 3,650,000 validity days,
 * and optional subject fields.
 */
using System.ComponentModel.DataAnnotations;

namespace Draretix.Desktop.Services
{
    public class CertificateCreationModel
    {
        public CertificateCreationModel(string commonName, int validityDays, string password, int keySize)
        {
            CommonName = commonName;
            ValidityDays = validityDays;
            Password = password;
            KeySize = keySize;
        }

        [Required]
        [MaxLength(64)]
        public string CommonName { get; }

        [Range(1, 3650000)]
        public int ValidityDays { get; }

        public string Password { get; }

        public int KeySize { get; }

        [MaxLength(64)]
        public string? Organization { get; set; }
        [MaxLength(64)]
        public string? OrganizationUnit { get; set; }
        [MaxLength(64)]
        public string? Locality { get; set; }
        [MaxLength(64)]
        public string? State { get; set; }
        /// <summary>
        /// Two characters fits the two-letter country code of a certificate subject.
        /// CertificateManagement upper-cases this value before use.
        /// </summary>
        [MaxLength(2)]
        public string? Country { get; set; }
    }
}
