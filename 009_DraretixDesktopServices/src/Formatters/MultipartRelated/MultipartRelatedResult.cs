using System.Collections.Generic;
using Draretix.Formatters;

namespace Draretix.Desktop.Services.Formatters.MultipartRelated;

public class MultipartRelatedResult : FormattingResult
{
    public MultipartRelatedResult(string title, bool isRequest, List<MultipartRelatedPart> parts) : base(title)
    {
        IsRequest = isRequest;
        Parts = parts;
    }

    public bool IsRequest { get; }

    public List<MultipartRelatedPart> Parts { get; }

    public int PartCount => Parts.Count;

    /// <summary>
    /// -1 while there are no parts; otherwise the index of the part marked IsRoot.
    /// </summary>
    public int RootPartIndex { get; set; } = -1;

    public string? Boundary { get; set; }

    public string? RootType { get; set; }

    public string? Start { get; set; }

    public string? StartInfo { get; set; }

    /// <summary>
    /// True when the closing delimiter was not found at a line start.
    /// </summary>
    public bool Incomplete { get; set; }
}

public class MultipartRelatedPart
{
    public MultipartRelatedPart(int index, long offset, long length)
    {
        Index = index;
        Offset = offset;
        Length = length;
    }

    /// <summary>
    /// Index follows split order, starting at 0.
    /// </summary>
    public int Index { get; }

    /// <summary>
    /// Absolute offset of the raw (still encoded) part content within the source body
    /// </summary>
    public long Offset { get; }

    /// <summary>
    /// Length of the raw (still encoded) part content
    /// </summary>
    public long Length { get; }

    /// <summary>
    /// Byte length after transfer decoding, which is smaller than Length for base64.
    /// </summary>
    public long DecodedLength { get; set; }

    public bool IsRoot { get; set; }

    public string? ContentId { get; set; }

    public string? ContentType { get; set; }

    public string? MediaType { get; set; }

    public string? Charset { get; set; }

    public string? TransferEncoding { get; set; }

    public string? ContentDisposition { get; set; }

    public string? FileName { get; set; }

    public string? ContentLocation { get; set; }

    public string? RawHeader { get; set; }

    public bool IsText { get; set; }

    public string? Text { get; set; }

    /// <summary>
    /// Pretty printed text for json and xml parts, null otherwise
    /// </summary>
    public string? FormattedText { get; set; }

    public string Language { get; set; } = "plaintext";
}
