/*
 * Rewrites the body of successful GET responses whose path has the form update/<a>/<b>/RELEASES.
 * In the first release line ("hash url length"), one host prefix in the URL is swapped for
 * another, and the line is returned in a new memory stream. Every other response is returned
 * unchanged.
 */
using System.Text.RegularExpressions;
using Draretix.Misc.Streams;

namespace Draretix.Desktop.Services
{
    public class AzureBridgeService
    {
        public static ResponseContent HookResponse(string method, ResponseContent originalContent,
            int statusCode, string finalPath)
        {
            if (! string.Equals("GET", method, StringComparison.OrdinalIgnoreCase))
                return originalContent;
            if (statusCode < 200 || statusCode >= 300)
                return originalContent;

            // The path may start with a slash and needs exactly two non-empty, slash-free segments
            // between update and RELEASES. The pattern is not anchored at the end, so anything may
            // follow RELEASES.
            var regex = new Regex("^\\/?update/([^\\/]+)/([^\\/]+)/RELEASES");

            if (!regex.IsMatch(finalPath))
                return originalContent;

            // This reads the original stream to the end, so every later return must wrap the text
            // in a new stream.
            var releaseContent = originalContent.Stream.ReadToEndGreedy();

            var splitLine = releaseContent
                .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);

            var firstLine = splitLine.FirstOrDefault();

            var regexLine = new Regex("^(?<hash>[a-fA-F0-9]+) (?<url>.*) (?<length>\\d+)$");

            var match = firstLine == null ? null : regexLine.Match(firstLine);

            // A body with no non-empty lines, or whose first line is no release line, is re-wrapped
            // because its stream has already been read.
            if (match is not { Success: true })
                return new ResponseContent(statusCode, originalContent.ContentType,
                    new MemoryStream(System.Text.Encoding.UTF8.GetBytes(releaseContent)), originalContent.OriginalUrl);

            var packageUrl = match.Groups["url"].Value;

            packageUrl = packageUrl.Replace("https://releases.vendor.example:4433", "https://update.vendor.example");

            // Only the first line is rebuilt, so any further lines in the body are absent from the
            // returned content.
            var fixedReleaseContent = $"{match.Groups["hash"].Value} {packageUrl} {match.Groups["length"].Value}";

            var fixedBytes = System.Text.Encoding.UTF8.GetBytes(fixedReleaseContent);

            return new ResponseContent(statusCode, originalContent.ContentType,
                new MemoryStream(fixedBytes), originalContent.OriginalUrl);
        }
    }
}
