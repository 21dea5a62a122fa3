/*
 * Fetches a URL outside any configured proxy and returns the body stream with its content type, or
 * null for a non-success status.
 */
namespace Draretix.Desktop.Services;

public class ByPassService
{
    /// <summary>
    /// One static client is shared by all calls, and UseProxy false sends its requests directly.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler
    {
        UseProxy = false
    });
    
  
    public async Task<ByPassServiceResult?> GetByPass(string url)
    {
        var response = await Client.GetAsync(url);

        if (!response.IsSuccessStatusCode)
        {
            response.Dispose();
            return null;
        }

        var contentTypeHeaderValue = response.Content.Headers.ContentType?.ToString()
            ?? "application/octet-stream";
        
        // On success the response is left undisposed so the returned stream stays readable, and
        // the caller owns that stream.
        return new ByPassServiceResult(
            await response.Content.ReadAsStreamAsync(),
            contentTypeHeaderValue
        );
    }
}

public record ByPassServiceResult(
    Stream Stream,
    string ContentType
);
