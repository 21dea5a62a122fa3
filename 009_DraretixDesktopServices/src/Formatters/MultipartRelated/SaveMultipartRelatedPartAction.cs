/*
 * Saves one multipart/related part to a file. The exchange body is fetched again through
 * ProducerFactory, the raw part bytes are cut out using the offset and length recorded by the
 * parser, their transfer encoding is decoded, and the result is written to the chosen path,
 * creating the folder if needed. It returns false when the exchange context is unavailable or the
 * range does not fit inside the body.
 */
using System.IO;
using System.Threading.Tasks;
using Draretix.Formatters;

namespace Draretix.Desktop.Services.Formatters.MultipartRelated;

/// <summary>
/// Writes the decoded bytes of a multipart/related part to disk.
/// </summary>
public class SaveMultipartRelatedPartAction
{
    private readonly ProducerFactory _producerFactory;

    public SaveMultipartRelatedPartAction(ProducerFactory producerFactory)
    {
        _producerFactory = producerFactory;
    }

    public async Task<bool> Do(int exchangeId, SaveMultipartRelatedPartActionModel model)
    {
        // The context is disposed only after the file write has finished, so the body stays usable
        // throughout.
        using var producerContext = await _producerFactory.GetProducerContext(exchangeId);

        if (producerContext == null)
            return false;

        var body = model.IsRequest ? producerContext.RequestBody : producerContext.ResponseBodyContent;

        // Rejects negative values and ranges that run past the body. Offset 100 with Length 50 on
        // a 120-byte body returns false.
        if (model.Offset < 0 || model.Length < 0 || model.Offset + model.Length > body.Length)
            return false;

        // The int casts cannot overflow, because both values were just bounded by body.Length.
        var part = body.Slice((int) model.Offset, (int) model.Length);
        // This uses the same decoding as MultipartRelatedParser, including its raw-byte fallback
        // for invalid base64.
        var decoded = MultipartRelatedParser.DecodeTransfer(part.Span, model.TransferEncoding);

        var file = new FileInfo(model.FilePath);
        // Missing directories are created first. An existing file at the path is overwritten by
        // WriteAllBytesAsync.
        file.Directory?.Create();

        await File.WriteAllBytesAsync(file.FullName, decoded);

        return true;
    }
}

/// <summary>
/// Carries the part location and encoding taken from a MultipartRelatedPart, plus the target file
/// path.
/// </summary>
public class SaveMultipartRelatedPartActionModel
{
    public SaveMultipartRelatedPartActionModel(string filePath, bool isRequest, long offset, long length,
        string? transferEncoding)
    {
        FilePath = filePath;
        IsRequest = isRequest;
        Offset = offset;
        Length = length;
        TransferEncoding = transferEncoding;
    }

    public string FilePath { get; }

    public bool IsRequest { get; }

    public long Offset { get; }

    public long Length { get; }

    public string? TransferEncoding { get; }
}
