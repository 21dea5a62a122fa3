/*
 * Runs the desktop UI backend as a child dotnet process on a loopback port chosen by the OS. Its
 * data folder is a temporary directory holding a stored token, and its account URL points at an
 * AccountServiceStandIn that records every request. The constructor blocks until the backend logs
 * its listening address and builds an HttpClient on it. The test then drives the /api/identity
 * endpoints and inspects both the identity JSON and the recorded requests. Dispose kills the
 * process tree, then stops the account service and deletes the data folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Web;
using Draretix.Stubs.AccountService;
using Xunit;

namespace Draretix.Tests.Identity;

/// <summary>
/// The /api/identity endpoints of the started backend, with HttpHelper pointed (DRARETIX_ACCOUNT_URL) at the account
/// service stand-in, which refuses everything. The data root holds a stored sign-in token the service does not know.
/// </summary>
public sealed class IdentityEndpointTests : IDisposable
{
    /// <summary>
    /// Each test gets its own temporary data folder, because xUnit builds a new instance of this
    /// class per test.
    /// </summary>
    private readonly string _dataRoot = Directory.CreateTempSubdirectory("drx-identity-").FullName;
    private readonly AccountServiceStandIn _accountService = AccountServiceStandIn.Start();
    private readonly Process _backend;
    private readonly HttpClient _client;

    public IdentityEndpointTests()
    {
        var certificateDirectory = Directory.CreateDirectory(Path.Combine(_dataRoot, "licenses", "certificates")).FullName;
        // The token file is written with a trailing newline. The test later expects AuthKey
        // "stored-token", so the backend must send the token without that newline.
        File.WriteAllText(Path.Combine(certificateDirectory, "id-ndb.bin"), "stored-token\n");

        // Port 0 makes the OS pick a free port, which is why the real address has to be read from
        // the backend's log.
        var startInfo = new ProcessStartInfo("dotnet") {
            ArgumentList = { Path.Combine(AppContext.BaseDirectory, "Draretix.Desktop.Ui.dll"), "--urls", "http://127.0.0.1:0" },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            Environment = {
                ["DRARETIX_DESKTOP_DATA"] = _dataRoot,
                ["DRARETIX_ACCOUNT_URL"] = _accountService.BaseUrl,
                ["ASPNETCORE_ENVIRONMENT"] = "Production",
            }
        };

        // RunContinuationsAsynchronously keeps continuations off the output-reader thread that
        // completes this source.
        var listening = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        _backend = new Process { StartInfo = startInfo };
        _backend.OutputDataReceived += (_, e) => {
            // e.Data is null when the stream ends, which gives -1 and is ignored.
            var at = e.Data?.IndexOf("Now listening on: ", StringComparison.Ordinal) ?? -1;
            if (at >= 0)
                listening.TrySetResult(e.Data![(at + "Now listening on: ".Length)..].Trim());
        };
        // TrySetException loses to an earlier TrySetResult, so an exit after the listening line
        // has no effect here.
        _backend.Exited += (_, _) => listening.TrySetException(new InvalidOperationException("The backend exited"));
        // Exited is raised only when EnableRaisingEvents is true.
        _backend.EnableRaisingEvents = true;
        _backend.Start();
        _backend.BeginOutputReadLine();
        // Standard error is read as well, so its pipe cannot fill up and stall the backend.
        _backend.BeginErrorReadLine();

        // The constructor cannot await, so it blocks on the task for up to 90 seconds.
        if (!listening.Task.Wait(TimeSpan.FromSeconds(90)))
            throw new TimeoutException("The backend did not start listening");

        // The trailing slash makes relative paths such as api/identity extend the base address
        // instead of replacing its last segment.
        _client = new HttpClient { BaseAddress = new Uri(listening.Task.Result + "/"), Timeout = TimeSpan.FromSeconds(30) };
    }

    private async Task<JsonObject> GetIdentity() => (await _client.GetFromJsonAsync<JsonObject>("api/identity"))!;

    /// <summary>
    /// Polls the recorded requests up to 150 times at 100 ms, about 15 seconds, until count of them
    /// match. It returns whatever matched even if there are fewer, so callers assert on the result.
    /// </summary>
    private async Task<AccountServiceRequest[]> WaitForRequests(Func<AccountServiceRequest, bool> match, int count)
    {
        for (var i = 0; i < 150 && _accountService.Requests.Count(match) < count; i++)
            await Task.Delay(100);

        return _accountService.Requests.Where(match).ToArray();
    }

    [Fact]
    public async Task Sign_in_and_license_are_refused_and_no_certificate_passes()
    {
        var certificateFile = Path.Combine(_dataRoot, "licenses", "certificates", "license.data");

        // The stored token is sent for user info, which is refused: no user info, no certificate.
        await GetIdentity();
        // The first identity read makes the backend ask for user info with the stored token. The
        // test waits for that request before checking the state.
        Assert.NotEmpty(await WaitForRequests(r => r is { Method: "GET", Target: "/desktop-sub/info", AuthKey: "stored-token" }, 1));
        var identity = await GetIdentity();
        Assert.False(identity["certificateValid"]!.GetValue<bool>());
        Assert.Null(identity["userInfo"]);
        Assert.True(identity["communityHeaderActive"]!.GetValue<bool>());
        // The raw token must not appear anywhere in the identity JSON.
        Assert.DoesNotContain("stored-token", identity.ToJsonString());

        // License request: refused by the service, nothing stored.
        Assert.True(await (await _client.PostAsync("api/identity/license", null)).Content.ReadFromJsonAsync<bool>());
        Assert.NotEmpty(await WaitForRequests(r => r is { Method: "GET", Target: "/desktop-sub/check", AuthKey: "stored-token" }, 1));
        Assert.False(File.Exists(certificateFile));

        // Connect link: the key goes URL-encoded into the link and into the poller's calls, which are refused.
        var url = (await _client.GetFromJsonAsync<JsonObject>("api/identity/key"))!["url"]!.GetValue<string>();
        Assert.StartsWith("https://account.example/device/connect/?ek=", url);
        var encodedKey = url["https://account.example/device/connect/?ek=".Length..];
        var key = HttpUtility.UrlDecode(encodedKey);
        // The key is decoded and then re-encoded, so this checks the link carries it URL-encoded
        // exactly once.
        Assert.Equal(HttpUtility.UrlEncode(key), encodedKey);
        Assert.True(Convert.FromBase64String(key).Length > 16);

        // Waiting for two polls shows that the poller repeats. None of the polls carries an auth
        // key.
        var polls = await WaitForRequests(r => r.Method == "POST" && r.Target == "/desktop-sub/auth/?ek=" + encodedKey, 2);
        Assert.True(polls.Length >= 2);
        Assert.All(polls, p => Assert.Null(p.AuthKey));
        identity = await GetIdentity();
        Assert.True(identity["waitState"]!.GetValue<bool>());
        Assert.False(identity["certificateValid"]!.GetValue<bool>());

        // A license made under an issuer of the same name as the embedded one, and a malformed PEM: both rejected.
        using var forgedIssuer = LicenseCertificates.MakeIssuer("CN=\"Draretix Licence Issuer (placeholder, private key discarded)\"");
        // The first PEM is a license signed by a self-made issuer whose subject has the same name
        // as the embedded one, valid from yesterday. The second PEM has an unreadable body.
        foreach (var pem in new[] { LicenseCertificates.MakeLicensePem(forgedIssuer, DateTimeOffset.UtcNow.AddDays(-1)), "-----BEGIN CERTIFICATE-----\nnot base64\n-----END CERTIFICATE-----\n" }) {
            var validate = await _client.PostAsJsonAsync("api/identity/validate", new { pemContent = pem });
            // Validation answers 200 even when it rejects the PEM; the rejection shows only in the
            // identity state.
            Assert.Equal(HttpStatusCode.OK, validate.StatusCode);
            identity = await GetIdentity();
            Assert.False(identity["certificateValid"]!.GetValue<bool>());
            Assert.Null(identity["productName"]);
        }

        // A body with no pemContent is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await _client.PostAsJsonAsync("api/identity/validate", new { })).StatusCode);

        // License delete removes the stored file; logout removes the token.
        Assert.True(File.Exists(certificateFile));
        Assert.True(await (await _client.DeleteAsync("api/identity/license")).Content.ReadFromJsonAsync<bool>());
        Assert.False(File.Exists(certificateFile));

        Assert.True(await (await _client.PostAsync("api/identity/logout", null)).Content.ReadFromJsonAsync<bool>());
        identity = await GetIdentity();
        Assert.False(identity["desktopAuthenticationTokenValid"]!.GetValue<bool>());
        Assert.False(identity["certificateValid"]!.GetValue<bool>());
        // Logout must delete the stored token file as well as clear the token's validity.
        Assert.False(File.Exists(Path.Combine(_dataRoot, "licenses", "certificates", "id-ndb.bin")));
    }

    /// <summary>
    /// The backend process tree is killed before the data folder is deleted.
    /// </summary>
    public void Dispose()
    {
        _client?.Dispose();
        if (!_backend.HasExited) {
            _backend.Kill(true);
            _backend.WaitForExit(10_000);
        }
        _backend.Dispose();
        _accountService.Dispose();
        Directory.Delete(_dataRoot, true);
    }
}
