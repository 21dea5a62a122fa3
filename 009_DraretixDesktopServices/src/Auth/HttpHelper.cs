/*
 * Sends GET and POST requests to the account service, puts the stored token in a custom header,
 * and reads JSON replies with web defaults. Both methods return default instead of throwing. That
 * covers a missing token, network errors, cancellation and bad JSON, so callers treat null as no
 * answer.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace Draretix.Desktop.Services.Auth;

public class HttpHelper
{
    private readonly DesktopTokenStorage _desktopTokenStorage;
    /// <summary>
    /// One client serves every call, with proxy use turned off.
    /// </summary>
    public readonly  HttpClient          Client = new (new HttpClientHandler { UseProxy = false });

    /// <summary>
    /// The account service's base URL, ending with '/': DRARETIX_ACCOUNT_URL when set, read once
    /// per instance.
    /// </summary>
    private readonly string _baseUrl = Environment.GetEnvironmentVariable("DRARETIX_ACCOUNT_URL") ?? "https://account-service.example/";

    public HttpHelper(DesktopTokenStorage desktopTokenStorage)
    {
        _desktopTokenStorage = desktopTokenStorage;
    }

    public async Task<T?> Get<T>(string path)
    {
        // The token is read at call time, so a sign-in or sign-out applies to the next request.
        var token = _desktopTokenStorage.Current?.Value;

        if (string.IsNullOrWhiteSpace(token))
            return default;

        try {
            var requestMessage = new HttpRequestMessage(HttpMethod.Get, _baseUrl + path);

            requestMessage.Headers.Add("DRARETIX-DESKTOP-AUTH-KEY", token);

            var response = await Client.SendAsync(requestMessage);
            // Any response body is deserialized as T. A body that does not fit yields default or
            // an exception, which the catch also turns into default.
            return JsonSerializer.Deserialize<T>(await response.Content.ReadAsStringAsync(), JsonSerializerOptions.Web);
        }
        catch {
            return default;
        }
    }

    public async Task<T?> Post<T, TPayload>(
        string path,
        TPayload payload,
        bool withToken = true,
        CancellationToken cancellationToken = default)
    {
        var token = _desktopTokenStorage.Current?.Value;

        // Passing withToken false allows calls without a stored token, as the ephemeral key check
        // does.
        if (withToken && string.IsNullOrWhiteSpace(token))
            return default;

        try {
            var requestMessage = new HttpRequestMessage(HttpMethod.Post, _baseUrl + path);

            if (withToken)
                requestMessage.Headers.Add("DRARETIX-DESKTOP-AUTH-KEY", token);

            // A null payload sends the request without a body.
            if (payload is not null)
                requestMessage.Content = new StringContent(JsonSerializer.Serialize(payload, JsonSerializerOptions.Web), System.Text.Encoding.UTF8, "application/json");

            using var response = await Client.SendAsync(requestMessage, cancellationToken);

            // Only the send honours the caller's cancellation token; reading the body does not.
            return JsonSerializer.Deserialize<T>(await response.Content.ReadAsStringAsync((CancellationToken.None)), JsonSerializerOptions.Web);
        }
        catch {
            return default;
        }
    }
}
