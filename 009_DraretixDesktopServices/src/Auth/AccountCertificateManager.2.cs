/*
 * Keeps the account's license certificate on disk and publishes its parsed state. Content pushed
 * through UpdateCertificate is written to a file under the license folder inside a cross-process
 * guard, or the file is deleted when the content is null. The file is then re-read and validated,
 * and the result is pushed into a behavior subject that Current and subscribers read. Validation
 * loads the file, rejects expired or untrusted certificates, needs a subject name of two GUIDs
 * joined by a dot, maps the second GUID to a known product, and swaps in the community product
 * when the serial is on the embedded revocation list. Every failure yields the Empty state.
 */
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Linq;


namespace Draretix.Desktop.Services.Auth
{
    public class AccountCertificateManager : ObservableProvider<AccountCertificateState>, IDisposable
    {
        /// <summary>
        /// Carries PEM text or null from UpdateCertificate into the write-then-read pipeline set up
        /// in the constructor.
        /// </summary>
        private readonly Subject<string> _pemFileContentSubject = new();

        /// <summary>
        /// Serializes file writes with other processes that use the same guard name.
        /// </summary>
        private readonly CrossProcessFileGuard _guard = new ("AccountCertificate");

        public AccountCertificateManager()
        {
            var accountFolder = Environment.ExpandEnvironmentVariables(PathConfig.RootDirectory + "/licenses/certificates");

            Directory.CreateDirectory(accountFolder);

            var certificatePath = Path.Combine(accountFolder, "license.data");

            // Seeded with a synchronous read so Current is usable right after construction, before
            // any update arrives.
            var subject = new BehaviorSubject<AccountCertificateState>(ReadCertificate(AllIssuer,certificatePath));

            // The order matters: the file is written or deleted first and only then re-read, so
            // the published state reflects what is on disk, not the raw input. Content that fails
            // validation therefore publishes Empty.
            _pemFileContentSubject.AsObservable()
                .Do(pemContent => {
                    _guard.Execute(() => {
                        if (pemContent == null) {
                            if (File.Exists(certificatePath))
                                File.Delete(certificatePath);
                            return;
                        }
                        File.WriteAllText(certificatePath, pemContent);
                    });
                })
                .Select((_) => ReadCertificate(AllIssuer, certificatePath))
                .Do(state => subject.OnNext(state))
                .Subscribe();

            Subject = subject;
        }

        /// <summary>
        /// Returns null for a missing file or any load failure, so callers need only one null
        /// check.
        /// </summary>
        static X509Certificate2? Load(string path)
        {
            if (!File.Exists(path))
                return null;

            try
            {
                return new X509Certificate2(path);
            }
            catch
            {
                // Invalid cert → treat as missing
                return null;
            }
        }

        public static AccountCertificateState ReadCertificate(X509Certificate2[] issuers, string fileName)
        {
            var certificate = Load(fileName);

            if (certificate == null)
            {
                return AccountCertificateState.Empty;
            }

            try
            {
                // Compares against local time; a certificate whose NotAfter has passed is treated
                // as no certificate at all.
                if (certificate.NotAfter < DateTime.Now)
                {
                    // Not valid anymore
                    return AccountCertificateState.Empty;
                }

                // Trust comes only from the embedded issuer certificates (custom root trust), with
                // no revocation lookups and key-usage mismatches ignored.
                using var chain = new X509Chain();

                foreach (var issuer in issuers)
                    chain.ChainPolicy.CustomTrustStore.Add(issuer);

                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreWrongUsage;

                var isValid = chain.Build(certificate);

                if (!isValid)
                {
                    return AccountCertificateState.Empty;
                }

                // The simple name must split into exactly two parts, account GUID then product
                // GUID; for example "a.b.c" gives three parts and returns Empty.
                var idParts = certificate
                    .GetNameInfo(X509NameType.SimpleName, false)
                    .Split('.');

                if (idParts.Length != 2)
                {
                    return AccountCertificateState.Empty;
                }

                if (!Guid.TryParse(idParts[0], out var accountGuid))
                {
                    return AccountCertificateState.Empty;
                }

                if (!Guid.TryParse(idParts[1], out var productGuid))
                {
                    return AccountCertificateState.Empty;
                }

                // Unknown product ids are rejected rather than shown with a blank name.
                if (!ProductFriendlyMapping.TryGetValue(productGuid, out var productMap))
                {
                    return AccountCertificateState.Empty;
                }

                // Revocation is a local list lookup. A revoked but otherwise valid certificate
                // keeps its certificate object, so Valid stays true while the product becomes the
                // community one.
                if (IsRevoked(certificate))
                {
                    // Revoked, downgrading the customer to the community edition

                    productGuid = CommunityProductId;
                    productMap = ProductFriendlyMapping[CommunityProductId];
                }

                return new AccountCertificateState(certificate, productGuid, productMap);
            }
            catch
            {
                return AccountCertificateState.Empty;
            }
        }

        /// <summary>
        /// Returns at once; the write and republish happen in the pipeline subscribed in the
        /// constructor. Passing null deletes the stored certificate.
        /// </summary>
        public void UpdateCertificate(string? pemContent)
        {
            _pemFileContentSubject.OnNext(pemContent);
        }

        public AccountCertificateState Current => Subject.Value;

        private static readonly Guid CommunityProductId =
            Guid.Parse("AFBB6E9A-B38B-4C90-979F-EDC2674FFFCC");

        protected override BehaviorSubject<AccountCertificateState> Subject { get; }

        private static readonly Dictionary<Guid, string?> ProductFriendlyMapping = new() {
            { CommunityProductId, "Community Edition" },

            { Guid.Parse("8C6FB528-B533-46CE-A46D-8E3C834519D5"), "Professional" },
            { Guid.Parse("502CDB88-0487-4B0E-9F3F-DA5ECF6E7BED"), "Teams" },

            { Guid.Parse("7a8b9c0d-1e2f-3a4b-5c6d-7e8f9a0b1c2d"),  "Perpetual" },
            { Guid.Parse("b1c2d3e4-f5a6-4b7c-8d9e-0f1a2b3c4d5e"),  "Enterprise Perpetual" }
        };

        /// <summary>
        /// Built once, on first use, from an embedded newline-separated ASCII resource. Blank lines
        /// are dropped, and entries are compared case-insensitively after normalization.
        /// </summary>
        private static readonly Lazy<HashSet<string>> RevokedSerialNumbers = new(() =>
        {
            return Encoding.ASCII.GetString(Files.revoked_serials)
                        .Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                        .Select(NormalizeSerialNumber)
                        .ToHashSet(StringComparer.OrdinalIgnoreCase);
        });

        /// <summary>
        /// Strips leading zeros so "00AB12" and "AB12" match.
        /// </summary>
        private static string NormalizeSerialNumber(string serialNumber)
            => serialNumber.TrimStart('0');


        static readonly string ThumbPrint = "43C596DF0146F2B3D57356C3DF8F665D1FB95A29";

        private static bool IsRevoked(X509Certificate2 certificate)
        {
            return RevokedSerialNumbers.Value.Contains(NormalizeSerialNumber(certificate.SerialNumber));  
        }


        /// <summary>
        /// Loaded from embedded resources when the type is initialized; these are the only trust
        /// anchors ReadCertificate uses.
        /// </summary>
        static readonly X509Certificate2[] AllIssuer = [new X509Certificate2(Files.pub), new X509Certificate2(Files.pub_long)];

        /// <summary>
        /// Returns the issuer whose thumbprint matches case-insensitively and throws when none
        /// does.
        /// </summary>
        private X509Certificate2? GetIssuer(string rootThumbPrint)
        {
            foreach (var c in AllIssuer)
            {
                if (string.Equals(c.Thumbprint, rootThumbPrint, StringComparison.OrdinalIgnoreCase))
                    return c;
            }

            throw new Exception("Fatal error, invalid certificate provided");
        }


        /// <summary>
        /// Releases the cross-process guard.
        /// </summary>
        public void Dispose()
        {
            _guard.Dispose();
        }
    }
}
