/*
 * Forwards a request with the given method and path to a fixed update server and returns the
 * status, content type, body stream and final URI. The shared static HttpClient has proxy use
 * disabled. Any failure yields null, unless the DevSettings environment variable is "true", in
 * which case the exception propagates.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace Draretix.Desktop.Services
{
    public class UpdateService
    {
        private static readonly string UpdateUrl = "https://releases.updates.example:4433";
        private static readonly HttpClient Client = new(new HttpClientHandler { UseProxy = false });

        public async Task<ResponseContent?> ForwardRequest(string method, string pathAndQuery)
        {
            try {
                // The path is appended by plain concatenation, so pathAndQuery needs its own
                // leading slash.
                var requestMessage = new HttpRequestMessage(new HttpMethod(method), UpdateUrl + pathAndQuery);

                var fwdResponse = await Client.SendAsync(requestMessage);

                // A response without a Content-Type header is reported as
                // application/octet-stream.
                var contentType = fwdResponse.Content.Headers.ContentType?.ToString() ?? "application/octet-stream";
                var statusCode = (int) fwdResponse.StatusCode;
                var targetContentType = contentType;
                // The body stream is returned unread, and the response is not disposed here, so
                // the caller consumes the stream.
                var responseStream = await fwdResponse.Content.ReadAsStreamAsync();

                return new ResponseContent(statusCode, targetContentType, responseStream, requestMessage.RequestUri.ToString());
            } catch (Exception) {
                // The comparison ignores case, so "TRUE" also rethrows; any other value, or an
                // unset variable, returns null.
                if (string.Equals(Environment.GetEnvironmentVariable("DevSettings"), "true", StringComparison.OrdinalIgnoreCase))
                    throw;

                return null;
            }
        }
    }
}
