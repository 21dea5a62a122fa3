using Draretix.Readers;

namespace Draretix.Formatters;

/// <summary>
/// Loads the bodies of an exchange of the current archive into a ProducerContext.
/// </summary>
public class ProducerFactory
{
    private readonly IArchiveReaderProvider _archiveReaderProvider;

    public ProducerFactory(IArchiveReaderProvider archiveReaderProvider, FormatSettings? settings = null)
    {
        _archiveReaderProvider = archiveReaderProvider;
        Settings = settings ?? new FormatSettings();
    }

    public FormatSettings Settings { get; }

    /// <summary>
    /// Null when there is no archive or no such exchange. A response body longer than
    /// MaximumRenderableBodyLength is not loaded; its length is kept.
    /// </summary>
    public async Task<ProducerContext?> GetProducerContext(int exchangeId)
    {
        using var reader = await _archiveReaderProvider.Get().ConfigureAwait(false);

        var exchange = reader?.ReadExchange(exchangeId);

        if (reader == null || exchange == null)
            return null;

        var requestBody = ReadAll(reader.GetDecodedRequestBody(exchangeId));
        var responseBodyLength = reader.GetResponseBodyLength(exchangeId);
        var responseBody = responseBodyLength <= Settings.MaximumRenderableBodyLength
            ? ReadAll(reader.GetDecodedResponseBody(exchangeId))
            : null;

        return new ProducerContext(exchange, requestBody, responseBody, responseBodyLength, Settings);
    }

    private static byte[]? ReadAll(Stream? stream)
    {
        if (stream == null)
            return null;

        using (stream) {
            using var memoryStream = new MemoryStream();
            stream.CopyTo(memoryStream);

            return memoryStream.ToArray();
        }
    }
}
