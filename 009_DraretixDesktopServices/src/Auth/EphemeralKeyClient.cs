/*
 * Asks the account service once whether an ephemeral key has been acknowledged, and returns the
 * issued token if so.
 */
using System.Web;
using Draretix.Desktop.Services.Auth.Models;

namespace Draretix.Desktop.Services.Auth;


public class EphemeralKeyClient
{
    private readonly HttpHelper _httpHelper;

    public EphemeralKeyClient(HttpHelper httpHelper)
    {
        _httpHelper = httpHelper;
    }

    /// <summary>
    /// Posts with no body and no stored token. It returns null unless the reply deserializes with
    /// Success true, which also covers network errors, because HttpHelper returns default on
    /// failure.
    /// </summary>
    public async Task<string?> CheckToken(
        string ephemeralKey, CancellationToken token)
    {
        var requestUrl = "desktop-sub/auth/?ek=" + HttpUtility.UrlEncode(ephemeralKey);

        var res = await _httpHelper.Post<GetTokenResult?, object>(
            requestUrl, null, false, token);

        if (res is not {Success: true})
            return null;

        return res.DesktopTokenValue;
    }
}
