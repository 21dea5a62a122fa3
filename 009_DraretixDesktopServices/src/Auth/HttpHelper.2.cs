/*
 * Sends JSON requests to the account service and deserializes the JSON replies with web defaults
 * (camelCase, case-insensitive names). The stored desktop token is read at call time and sent in a
 * custom header. Both methods catch every exception and return default, so callers can't tell a
 * network error from an empty reply. Proxies are disabled on the shared client.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace Draretix.Desktop.Services.Auth;

public class HttpHelper
{
    private readonly DesktopTokenStorage _desktopTokenStorage;

    public readonly HttpClient Client
        = new(new HttpClientHandler() {
            UseProxy = false
        });

    public HttpHelper(DesktopTokenStorage desktopTokenStorage)
    {
        _desktopTokenStorage = desktopTokenStorage;
    }

    /// <summary>
    /// Returns default without sending a request when no token is stored. The response is parsed
    /// whatever its status code.
    /// </summary>
    public async Task<T?> Get<T>(string path)
    {
        var apiKey = _desktopTokenStorage.Current?.Value;

        if (string.IsNullOrWhiteSpace(apiKey))
            return default;

        try
        {
            var httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, "https://account.licensing.example/" + path);

            httpRequestMessage.Headers.Add("DRARETIX-DESKTOP-AUTH-KEY", apiKey);

            var httpResponseMessage = await Client.SendAsync(httpRequestMessage);

            return JsonSerializer.Deserialize<T>(await httpResponseMessage.Content.ReadAsStringAsync(), new JsonSerializerOptions(JsonSerializerDefaults.Web));
        }
        catch
        {
            return default;
        }
    }

    /// <summary>
    /// With withToken false the call goes out without the header, as the ephemeral key check does;
    /// a null payload sends a post with no body.
    /// </summary>
    public async Task<T?> Post<T, TPayload>(string path, TPayload payload, bool withToken = true, CancellationToken cancellationToken = default)
    {
        var apiKey = _desktopTokenStorage.Current?.Value;

        if (withToken  && string.IsNullOrWhiteSpace(apiKey))
            return default;

        try
        {
            var httpRequestMessage = new HttpRequestMessage(HttpMethod.Post, "https://account.licensing.example/" + path);

            if (withToken)
                httpRequestMessage.Headers.Add("DRARETIX-DESKTOP-AUTH-KEY", apiKey);
            
            if (payload != null)
                httpRequestMessage.Content = new StringContent(JsonSerializer.Serialize(payload, new JsonSerializerOptions(JsonSerializerDefaults.Web)), Encoding.UTF8, "application/json");

            using var response = await Client.SendAsync(httpRequestMessage, cancellationToken);

            // The body is read with CancellationToken.None, so the caller's token only affects the
            // send.
            return JsonSerializer.Deserialize<T>(await response.Content.ReadAsStringAsync(CancellationToken.None), new JsonSerializerOptions(JsonSerializerDefaults.Web));
        }
        catch
        {
            return default;

        }
    }
}
