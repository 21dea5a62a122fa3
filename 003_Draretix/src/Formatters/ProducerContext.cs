using System.Text;

namespace Draretix.Formatters;

/// <summary>
/// The bodies of one exchange, loaded once for all producers. Text forms are null for bodies that
/// are not valid UTF-8 text.
/// </summary>
public class ProducerContext : IDisposable
{
    public ProducerContext(ExchangeInfo exchange, byte[]? requestBody, byte[]? responseBody,
        long responseBodyLength, FormatSettings settings)
    {
        Exchange = exchange;
        RequestBody = requestBody ?? Array.Empty<byte>();
        RequestBodyLength = RequestBody.Length;
        RequestBodyText = ToText(requestBody);
        ResponseBodyContent = responseBody;
        ResponseBodyLength = responseBodyLength;
        ResponseBodyText = ToText(responseBody);
        Settings = settings;
    }

    public ExchangeInfo Exchange { get; }

    public ReadOnlyMemory<byte> RequestBody { get; }

    public long RequestBodyLength { get; }

    public string? RequestBodyText { get; }

    /// <summary>
    /// Null when the response body is too long to be loaded (see ResponseBodyLength) or absent.
    /// </summary>
    public byte[]? ResponseBodyContent { get; }

    public long? ResponseBodyLength { get; }

    public string? ResponseBodyText { get; }

    public FormatSettings Settings { get; }

    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    private static string? ToText(byte[]? body)
    {
        if (body == null || body.Length == 0)
            return null;

        try {
            return StrictUtf8.GetString(body);
        }
        catch (DecoderFallbackException) {
            return null;
        }
    }

    public void Dispose()
    {
    }
}
