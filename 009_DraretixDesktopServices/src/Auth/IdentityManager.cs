/*
 * Combines certificate state, stored token and a waiting flag into one Identity and keeps it
 * current. When any of the three changes, a new Identity is built and filled with user details
 * from the account service, and a newer change cancels a fetch still running. A second pipeline
 * requests a license certificate when the user info reports a paid license but no valid
 * certificate is held. It passes that certificate to AccountCertificateManager, whose emission
 * feeds back into the first pipeline. Sign-in starts with CreateAndSubmitNewKey.
 */
using System.Reactive.Subjects;
using System.Reactive.Linq;
using System.Runtime.InteropServices;
using Draretix.Desktop.Services.Auth.Models;
using Draretix.Desktop.Ui.Logging;

namespace Draretix.Desktop.Services.Auth;

public class IdentityManager : ObservableProvider<Identity>
{
    private readonly AccountCertificateManager         _accountCertificateManager;
    private readonly  DesktopTokenStorage              _desktopTokenStorage;
    private readonly EphemeralKeyPoller                _ephemeralKeyPoller;
    private readonly HttpHelper                        _httpHelper;
    private          string?                           _currentEphemeralKey;
    protected         override  BehaviorSubject<Identity> Subject { get; }

    /// <summary>
    /// Becomes true when an ephemeral key is submitted; it is one of the three inputs to every
    /// Identity.
    /// </summary>
    private readonly BehaviorSubject<bool>             _waitStateSubject = new (false);

    public IdentityManager(AccountCertificateManager accountCertificateManager,
        DesktopTokenStorage desktopTokenStorage,
        EphemeralKeyPoller ephemeralKeyPoller, HttpHelper httpHelper)
    {
        _accountCertificateManager = accountCertificateManager;
        _desktopTokenStorage = desktopTokenStorage;
        _ephemeralKeyPoller = ephemeralKeyPoller;
        _httpHelper = httpHelper;

        // The initial value carries no user info, since user details are fetched only in the
        // pipeline below.
        var subject = new BehaviorSubject<Identity>(Read(accountCertificateManager.Current, desktopTokenStorage.Current, _waitStateSubject.Value));

        // CombineLatest emits once every source has produced a value, and again on any later
        // change; each result then goes through an async fetch before it is emitted.
        accountCertificateManager.ProvidedObservable
            .CombineLatest(desktopTokenStorage.ProvidedObservable, _waitStateSubject, Read)
            .Select(identity => 
                    
                Observable.FromAsync(() => UpdateBasicInformation(identity))
                )
            .Switch() // Also cancel previous request if a new state is emitted
            .Do(identity => subject.OnNext(identity))
            .Subscribe();

        // A token arriving ends the wait started by SubmitNewEphemeralKey.
        desktopTokenStorage.ProvidedObservable
            .Where(token => !string.IsNullOrWhiteSpace(token?.Value) && _waitStateSubject.Value)
            .Subscribe(_ => _waitStateSubject.OnNext(false));

                   
        
        // Only true passes the filter, so DistinctUntilChanged lets through just the first one,
        // and RequestValidLicense runs at most once per instance. Example: a signed-in user whose
        // info says PaidLicense while the state is Empty triggers it.
        subject
            .AsObservable()
            .Select(s => !s.CertificateValid && (s.UserInfo?.PaidLicense ?? false))
            .Where(t => t)
            .DistinctUntilChanged()
            .Select(t => Observable.FromAsync(RequestValidLicense))
            .Switch()
            .Subscribe();
        
        Subject = subject;
    }

    /// <summary>
    /// Builds a fresh Identity on each change; user info is added later by UpdateBasicInformation.
    /// </summary>
    private Identity Read(AccountCertificateState state, DesktopToken desktopToken, bool waiting)
    {
        var installDate = UidProvider.GetInstallDate();

        var identity = new Identity() {
            CertificateValid = state.Valid,
        };
        
        identity.DesktopAuthenticationToken = desktopToken?.Value;
        identity.WaitState = waiting;
        identity.ProductName = state?.ProductName;
        identity.CommunityHeaderActive = state?.ShouldAddCommunityHeader(DateTime.UtcNow) ?? true;
        identity.HeaderFreeUntil = state?.HeaderFreeUntilUtc;

        // If user is already on this version since more than x days
        var graceExpire = installDate.AddDays(7);
        graceExpire = graceExpire.AddDays(8);
        // The install date is moved 7, then 8, then 200 days, 215 in all, and compared with local
        // time. An install 100 days ago gives true; one 216 days ago gives false.
        identity.ForgivePeriod =  graceExpire.AddDays(200)> DateTime.Now;

        return identity;
    }
    
    
    
    /// <summary>
    /// Fetches user info only when a token is present and returns the same object for emission. A
    /// failed fetch leaves UserInfo as whatever Get returned, which is null.
    /// </summary>
    private async Task<Identity> UpdateBasicInformation(Identity identity)
    {
        if (!string.IsNullOrWhiteSpace(identity.DesktopAuthenticationToken))
        {
            try {
                var result = await _httpHelper.Get<UserInfo?>("desktop-sub/info");
                identity.UserInfo = result;
            }
            catch {
                
            }
        }
        
        return identity;
    }

    public Identity Current => Subject.Value;

    /// <summary>
    /// The key holds the runtime identifier and the current UTC time. Polling starts before the
    /// encrypted key is returned to the caller.
    /// </summary>
    public string? CreateAndSubmitNewKey(EphemeralKeyBuilderService keyBuilderService)
    {
        var ephemeralKeyInfo = new EphemeralKeyInfo(RuntimeInformation.RuntimeIdentifier, DateTime.UtcNow, "");
        var encrypted = keyBuilderService.Encrypt(ephemeralKeyInfo);
        _currentEphemeralKey = encrypted;

        SubmitNewEphemeralKey();
        return encrypted;
    }

    private bool SubmitNewEphemeralKey()
    {
        _waitStateSubject.OnNext(true);
        // Enqueue returns false when this same key is already being polled.
        return _ephemeralKeyPoller.Enqueue(_currentEphemeralKey!);
    }

    /// <summary>
    /// Clearing the token deletes its file and emits a new Identity without a token, so no user
    /// info is fetched for it.
    /// </summary>
    public void Logout()
    {
        // Set token to null
        _desktopTokenStorage.Update(null);
    }

    /// <summary>
    /// Returns false when there is no token, the request fails or no certificate text arrives. True
    /// only means the certificate was handed over; one that fails validation becomes Empty.
    /// </summary>
    public async Task<bool> RequestValidLicense()
    {
        var result = await _httpHelper.Get<DesktopLicenseResult?>("desktop-sub/check");

        if (result?.Base64Certificate is null)
            return false;

        _accountCertificateManager.UpdateCertificate(result.Base64Certificate);

        return true;
    }

    public bool DeleteLicense()
    {
        // Null makes the manager delete the stored file and emit Empty.
        _accountCertificateManager.UpdateCertificate(null);
        return true;
    }

}
