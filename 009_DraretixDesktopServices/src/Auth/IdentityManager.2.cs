/*
 * Combines the certificate state, the stored desktop token and a wait flag into a stream of
 * Identity values. Each change rebuilds an Identity and then fetches user info from the service
 * when a token exists; Switch drops a slower fetch once a newer combination arrives. A second
 * subscription watches for a paid license without a valid certificate and then requests a
 * certificate, which flows back through the certificate manager into the first stream. Creating a
 * key raises the wait flag and hands the key to the poller, and the token it stores later
 * re-triggers the pipeline.
 */
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.InteropServices;
using Draretix.Desktop.Services.Auth.Models;
using Draretix.Desktop.Ui.Logging;

namespace Draretix.Desktop.Services.Auth
{
    // Handle freshness, validity of current user

    public class IdentityManager : ObservableProvider<Identity>
    {
        private readonly AccountCertificateManager _accountCertificateManager;
        private readonly DesktopTokenStorage _desktopTokenStorage;
        private readonly EphemeralKeyPoller _ephemeralKeyPoller;
        private readonly HttpHelper _httpHelper;
        private string? _currentEphemeralKey;
        protected override BehaviorSubject<Identity> Subject { get; }

        private readonly BehaviorSubject<bool> _waitStateSubject= new (false);

        public IdentityManager(
            AccountCertificateManager accountCertificateManager,
            DesktopTokenStorage desktopTokenStorage, 
            EphemeralKeyPoller ephemeralKeyPoller,
            HttpHelper httpHelper)
        {
                _accountCertificateManager = accountCertificateManager;
                _desktopTokenStorage = desktopTokenStorage;
                _ephemeralKeyPoller = ephemeralKeyPoller;
                _httpHelper = httpHelper;

                // Seeded synchronously from current values so Current works before the first async
                // fetch ends, though this seed has no user info.
                var subject = new BehaviorSubject<Identity>(Read(accountCertificateManager.Current, desktopTokenStorage.Current, _waitStateSubject.Value));

                // CombineLatest emits only after all three sources have a value; the behavior
                // subjects supply one at once.
                accountCertificateManager.ProvidedObservable
                    .CombineLatest(desktopTokenStorage.ProvidedObservable, _waitStateSubject, (state, tok, waiting) => Read(state, tok, waiting))
                    .Select(identity => Observable.FromAsync(() => UpdateBasicInformation(identity)))
                    .Switch()
                    .Do(identity => subject.OnNext(identity))
                    .Subscribe();

                // Only true values reach DistinctUntilChanged, so just the first passes, and the
                // license request is made at most once in this manager's lifetime.
                subject.AsObservable().Select(s => !s.CertificateValid && s.UserInfo?.PaidLicense==true  )
                    .Where(t => t)
                    .DistinctUntilChanged()
                    .Select(t => Observable.FromAsync(RequestValidLicense))
                    .Switch().Subscribe();


                Subject = subject;
        }

        /// <summary>
        /// Maps the three inputs to a new Identity; ForgivePeriod is the one flag that comes from
        /// the install date instead.
        /// </summary>
        private Identity Read(AccountCertificateState state, DesktopToken? desktopToken, bool waiting)
        {
            var installDate = UidProvider.GetInstallDate();

            var identity = new Identity() {
                CertificateValid = state.Valid
            };

            identity.DesktopAuthenticationToken = desktopToken?.Value;
            identity.WaitState = waiting;
            identity.ProductName = state?.ProductName;

            // The period lasts while install date plus 7, 8 and 200 days (215 in all) is still
            // ahead; an install on day 0 counts as forgiven through day 214.
            var graceDate = installDate.AddDays(7).AddDays(8);

            identity.ForgivePeriod = graceDate.AddDays(200) > DateTime.Now;

            return identity;
        }

        /// <summary>
        /// Mutates and returns the same instance; a missing token or a failed fetch leaves UserInfo
        /// null.
        /// </summary>
        private async Task<Identity> UpdateBasicInformation(Identity identity)
        {
            // Add meta data into identity
            if (!string.IsNullOrWhiteSpace(identity.DesktopAuthenticationToken)) {
                try {
                    var u = await _httpHelper.Get<UserInfo>("desktop-sub/info");

                    identity.UserInfo = u;
                }
                catch {
                    // Do nothing
                }
            }

            return identity;
        }

        public Identity Current => Subject.Value;
        

        /// <summary>
        /// The key encrypts the runtime identifier and the current UTC time with an empty third
        /// field. It is returned to the caller while the poller starts waiting on it.
        /// </summary>
        public string CreateAndSubmitNewKey(EphemeralKeyBuilderService keyBuilderService)
        {
            _currentEphemeralKey = keyBuilderService.Encrypt(
                new EphemeralKeyInfo(RuntimeInformation.RuntimeIdentifier, DateTime.UtcNow, "")
            );

            SubmitNewEphemeralKey();

            return _currentEphemeralKey;
        }

        /// <summary>
        /// Raising the wait flag rebuilds Identity with WaitState true; the flag is not reset here.
        /// </summary>
        private bool SubmitNewEphemeralKey()
        {
            _waitStateSubject.OnNext(true);

            return _ephemeralKeyPoller.Enqueue(_currentEphemeralKey!);
        }

        public void Logout()
        {
            // Storing a null token deletes the file and republishes null, which rebuilds Identity
            // without a token or user info.
            _desktopTokenStorage.Update(null);
        }

        /// <summary>
        /// A returned certificate is stored through the certificate manager, whose pipeline
        /// republishes the state later. True means a certificate was received, not that it passed
        /// validation.
        /// </summary>
        public async Task<bool> RequestValidLicense()
        {
            var license = await _httpHelper.Get<DesktopLicenseResult>($"desktop-sub/check");

            if (license?.Base64Certificate == null)
                return false;

            _accountCertificateManager.UpdateCertificate(license.Base64Certificate);

            return true;
        }


        public bool DeleteLicense()
        {
            // A null update deletes the stored certificate file; the method returns true every
            // time.
            _accountCertificateManager.UpdateCertificate(null);

            return true;
        }
    }
}
