/*
 * Bundles a status code, content type, body stream and URL into one record.
 */
using System.IO;

namespace Draretix.Desktop.Services
{
    public record ResponseContent(int StatusCode, string ContentType, Stream Stream, string OriginalUrl);
}
