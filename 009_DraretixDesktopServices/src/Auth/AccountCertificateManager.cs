/*
 * Keeps the current license certificate state and republishes it whenever the stored certificate
 * file changes or the free-edition marker decision flips. UpdateCertificate pushes PEM text, or
 * null, into a subject. Each push is written to or deleted from the certificate file under a
 * cross-process guard. The file is then re-read, validated and emitted through the behavior
 * subject. A five-minute timer re-reads the file only when ShouldAddCommunityHeader at the current
 * time differs from the last recorded decision, so the end of the marker-free window is noticed
 * without a new certificate. ReadCertificate turns every failure into
 * AccountCertificateState.Empty.
 */
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Draretix.Desktop.Services.Auth;

public class AccountCertificateManager : ObservableProvider<AccountCertificateState>, IDisposable
{
    /// <summary>
    /// ReadCertificate maps this product id to LicenseTier.Community; every other mapped id becomes
    /// LicenseTier.Paid.
    /// </summary>
    private static readonly Guid CommunityProductId = Guid.Parse("AFBB6E9A-B38B-4C90-979F-EDC2674FFFCC");

    /// <summary>
    /// Only product ids listed here are accepted, and the value becomes the state's ProductName. A
    /// certificate that passes the chain check but whose second name segment is absent here still
    /// yields Empty.
    /// </summary>
    private static readonly Dictionary<Guid, string> ProductFriendlyMapping = new ()
    {
        {CommunityProductId, "Community Edition"},
        {Guid.Parse("8C6FB528-B533-46CE-A46D-8E3C834519D5"), "Professional"},
        {Guid.Parse("502CDB88-0487-4B0E-9F3F-DA5ECF6E7BED"), "Teams"},
        
        {Guid.Parse("7a8b9c0d-1e2f-3a4b-5c6d-7e8f9a0b1c2d"), "Perpetual"},
        {Guid.Parse("b1c2d3e4-f5a6-4b7c-8d9e-0f1a2b3c4d5e"), "Enterprise Perpetual"}
    };

    /// <summary>
    /// Carries PEM content from UpdateCertificate to the pipeline built in the constructor; a null
    /// item means the stored certificate is deleted.
    /// </summary>
    private readonly Subject<string> _pemFileContentSubject = new ();

    /// <summary>
    /// Serializes the certificate file write and delete with other holders of the same guard name.
    /// </summary>
    private readonly CrossProcessFileGuard _guard = new ("AccountCertificate");
    private readonly IDisposable          _headerCheckSubscription;
    /// <summary>
    /// Holds the marker decision of the most recently emitted state; the timer compares against it
    /// so that a re-read happens only on a change.
    /// </summary>
    private          bool                  _lastAddHeader;

    /// <summary>
    /// Built once, on first use: the embedded list is split into lines, trimmed, stripped of empty
    /// entries and leading zeros, and matched case-insensitively.
    /// </summary>
    private static readonly Lazy<HashSet<string>> RevokedSerialNumbers = new (()
        => Encoding.ASCII.GetString(Files.revoked_serials)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(NormalizeSerialNumber)
            .ToHashSet(StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Removing leading zeros lets a listed "00AB12" match a certificate that reports "AB12".
    /// </summary>
    private static string NormalizeSerialNumber(string serialNumber) => serialNumber.TrimStart('0');

    private static bool IsRevoked(X509Certificate2 certificate)
        => RevokedSerialNumbers.Value.Contains(NormalizeSerialNumber(certificate.SerialNumber));

    public AccountCertificateManager()
    {
        // Environment variables in the root path are expanded first; CreateDirectory does nothing
        // when the folder already exists.
        var certificateDir = Environment.ExpandEnvironmentVariables(PathConfig.RootDirectory + "/licenses/certificates");
        Directory.CreateDirectory(certificateDir);
        var certificatePath = Path.Combine(certificateDir, "license.data");

        // The initial state comes from the certificate file already on disk, so Current is
        // meaningful before any update.
        var subject = new BehaviorSubject<AccountCertificateState>(ReadCertificate(AllIssuer, certificatePath));

        // Each item is persisted before the file is re-read, so the emitted state always reflects
        // what the file holds rather than the raw string; content that fails validation emits
        // Empty.
        _pemFileContentSubject
            .AsObservable()
            .Do(pemContent => {
                _guard.Execute(() => {
                    if (pemContent is null) {
                        if (File.Exists(certificatePath)) {
                            File.Delete(certificatePath);
                        }

                        return;
                    }

                    File.WriteAllText(certificatePath, pemContent);
                });
            })
            .Select(_ => ReadCertificate(AllIssuer, certificatePath))
            .Do(state => subject.OnNext(state))
            .Subscribe();

        Subject = subject;

        // Records the marker decision for every emitted state, including the initial one, which
        // BehaviorSubject replays to this new subscriber.
        subject
            .Subscribe(state => _lastAddHeader = state.ShouldAddCommunityHeader(DateTime.UtcNow));

        // Example: a Community state whose marker-free window ends at 10:02 gives false until
        // then. The first tick after that gives true, which differs from _lastAddHeader, so the
        // file is re-read and emitted. The subscriber above then sets _lastAddHeader to true, and
        // later ticks do nothing.
        _headerCheckSubscription = Observable
            .Interval(HeaderCheckPeriod)
            .Where(_ => subject.Value.ShouldAddCommunityHeader(DateTime.UtcNow) != _lastAddHeader)
            .Select(_ => ReadCertificate(AllIssuer, certificatePath))
            .Do(state => subject.OnNext(state))
            .Subscribe();
    }

    protected override BehaviorSubject<AccountCertificateState> Subject { get; }

    private static readonly string ThumbPrint = "43C596DF0146F2B3D57356C3DF8F665D1FB95A29";

    private static readonly TimeSpan HeaderCheckPeriod = TimeSpan.FromMinutes(5);

    private static readonly X509Certificate2[] AllIssuer = [new (Files.pub), new (Files.pub_long)];

    /// <summary>
    /// Returns the embedded issuer whose thumbprint matches case-insensitively, and throws when
    /// none matches.
    /// </summary>
    private X509Certificate2 GetIssuer(string rootThumbPrint)
    {
        foreach (var x509Certificate2 in AllIssuer)
        {
            if (string.Equals(x509Certificate2.Thumbprint, rootThumbPrint, StringComparison.OrdinalIgnoreCase))
            {
                return x509Certificate2;
            }
        }

        throw new Exception("Fatal error, invalid certificate provided");
    }

    /// <summary>
    /// Returns null both when the file is missing and when it cannot be parsed as a certificate.
    /// </summary>
    private static X509Certificate2? Load(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            return new X509Certificate2(path);
        }
        catch
        {
            //failed to load the certificate
            return null;
        }
    }

    /// <summary>
    /// Checks run in order: load, expiry, chain to one of the given issuers, name format, product
    /// mapping, then revocation. Any failed step or exception returns Empty. Example: a subject
    /// simple name of two dot-separated GUIDs, with the second GUID listed in
    /// ProductFriendlyMapping, yields that product's name.
    /// </summary>
    public static AccountCertificateState ReadCertificate(X509Certificate2[] issuers, string fileName)
    {
        var cert = Load(fileName);

        if (cert is null) {
            return AccountCertificateState.Empty;
        }

        try {
            
            if (cert.NotAfter < DateTime.Now)
                return AccountCertificateState.Empty;

            // Only the supplied issuers are trusted as roots, and wrong key usage is ignored.
            // Online revocation is switched off; revocation is checked against the embedded serial
            // list further down.
            using var chain = new X509Chain();

            foreach (var x509Certificate2 in issuers) {
                chain.ChainPolicy.CustomTrustStore.Add(x509Certificate2);
            }

            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreWrongUsage;

            if (!chain.Build(cert)) {
                return AccountCertificateState.Empty;
            }

            // The simple name must be exactly two dot-separated GUIDs. The first is only checked
            // for format; the second is the product id.
            var productIds = cert.GetNameInfo(X509NameType.SimpleName, false).Split('.');

            if (productIds.Length != 2) {
                // There must not be more than 2 product id in our certificate chain
                return AccountCertificateState.Empty;
            }

            if (!Guid.TryParse(productIds[0], out _)) {
                // We don't do anything with first group yet
                return AccountCertificateState.Empty;
            }

            if (!Guid.TryParse(productIds[1], out var productId)) {
                return AccountCertificateState.Empty;
            }

            if (!ProductFriendlyMapping.TryGetValue(productId, out var productName)) {
                return AccountCertificateState.Empty;
            }

            if (IsRevoked(cert)) {
                return AccountCertificateState.Empty;
            }

            var tier = productId == CommunityProductId ? LicenseTier.Community : LicenseTier.Paid;
            // Both certificate dates are converted to UTC before the end of the marker-free window
            // is computed.
            var headerFreeUntilUtc = CommunityHeaderPolicy.GetHeaderFreeUntilUtc(tier, cert.NotBefore.ToUniversalTime(), cert.NotAfter.ToUniversalTime());

            return new AccountCertificateState(cert, productId, productName, tier, headerFreeUntilUtc);
        }
        catch {
            return AccountCertificateState.Empty;
        }
    }

    /// <summary>
    /// The pipeline runs synchronously on the calling thread, so the file has been written or
    /// deleted and the new state emitted by the time this returns.
    /// </summary>
    public void UpdateCertificate(string? pemContent)
    {
        _pemFileContentSubject.OnNext(pemContent!);
    }

    public AccountCertificateState Current => Subject.Value;

    /// <summary>
    /// Stops the periodic header check and releases the guard.
    /// </summary>
    public void Dispose()
    {
        _headerCheckSubscription.Dispose();
        _guard.Dispose();
    }
}
