using System.Text;
using Draretix.Readers;

namespace Draretix.Utils.Curl;

/// <summary>
/// Builds the curl command that sends an exchange's request again: method, URL, headers and body. The body is copied,
/// as transferred, to a file under DRARETIX_CURL_TEMP_DATA (else the temp directory).
/// </summary>
public class CurlRequestConverter
{
    // Computed again by curl from what it sends.
    private static readonly HashSet<string> SkippedHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "content-length"
    };

    public CurlRequestResult BuildCurlRequest(
        IArchiveReader reader, ExchangeInfo exchange, IRunningProxyConfiguration proxyConfiguration, bool insecure)
    {
        var args = new List<string> { "-X", exchange.Method, exchange.FullUrl ?? "" };

        foreach (var header in exchange.GetRequestHeaders() ?? Enumerable.Empty<HeaderFieldInfo>())
        {
            // HTTP/2 pseudo-headers (:authority, :path...) are not headers curl can send.
            if (header.Name.Span.StartsWith(":") || SkippedHeaders.Contains(header.Name.ToString()))
                continue;

            args.Add("-H");
            args.Add($"{header.Name}: {header.Value}");
        }

        var fileName = WriteBody(reader, exchange.Id);

        if (fileName != null)
        {
            args.Add("--data-binary");
            args.Add("@" + fileName);
        }

        if (insecure)
            args.Add("--insecure");

        var proxyArgs = new List<string>(args) { "-x", $"http://{proxyConfiguration.Host}:{proxyConfiguration.Port}" };

        return new CurlRequestResult(
            Flatten(args, BashQuote), Flatten(proxyArgs, BashQuote),
            Flatten(args, CmdQuote), Flatten(proxyArgs, CmdQuote),
            fileName);
    }

    private static string? WriteBody(IArchiveReader reader, int exchangeId)
    {
        if (!reader.HasRequestBody(exchangeId) || reader.GetRequestBodyLength(exchangeId) == 0)
            return null;

        using var body = reader.GetRequestBody(exchangeId);

        if (body == null)
            return null;

        var directory = Environment.GetEnvironmentVariable("DRARETIX_CURL_TEMP_DATA") ?? Path.GetTempPath();
        Directory.CreateDirectory(directory);

        var fileName = Path.Combine(directory, $"curl-body-{exchangeId}-{Guid.NewGuid():N}.bin");

        using (var file = File.Create(fileName))
            body.CopyTo(file);

        return fileName;
    }

    /// <summary>Options (-X, --data-binary...) as they are, every value quoted.</summary>
    private static string Flatten(IEnumerable<string> args, Func<string, string> quote)
        => "curl " + string.Join(" ", args.Select(a => a.StartsWith('-') && a.All(c => c == '-' || char.IsAsciiLetter(c)) ? a : quote(a)));

    private static string BashQuote(string value) => "'" + value.Replace("'", "'\\''") + "'";

    private static string CmdQuote(string value)
    {
        var builder = new StringBuilder("\"");
        builder.Append(value.Replace("\"", "\\\"").Replace("%", "%%"));
        builder.Append('"');
        return builder.ToString();
    }
}
