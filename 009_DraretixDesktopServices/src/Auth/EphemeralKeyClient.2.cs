/*
 * Asks the account service whether an ephemeral key has been exchanged for a desktop token, and
 * returns the token or null.
 */
using System.Web;
using Draretix.Desktop.Services.Auth.Models;

namespace Draretix.Desktop.Services.Auth
{
    public class EphemeralKeyClient
    {
        private readonly HttpHelper _httpHelper;

        public EphemeralKeyClient(HttpHelper httpHelper)
        {
            _httpHelper = httpHelper;
        }


        public async Task<string?> CheckToken(string ephemeralKey, CancellationToken token)
        {
            // The key is URL-encoded because base64 text can hold '+', '/' and '='.
            var path = "desktop-sub/auth/?ek=" + HttpUtility.UrlEncode(ephemeralKey);

            // Sent without the stored token, since this call is how a token is obtained; a null
            // result covers both failed and unsuccessful responses.
            var result = await _httpHelper.Post<GetTokenResult?, object?>(path, null, false, token);

            if (result == null || !result.Success)
                return null;

            return result.DesktopTokenValue;
        }
    }
}
