/*
 * Splits a multipart/related body into its parts using the boundary parameter from the
 * Content-Type header. Each part is decoded, and text-like parts are turned into strings and
 * pretty-printed when they are JSON or XML. Parse drives the work: Split finds byte ranges as
 * offsets into the original body, BuildPart reads each range's headers, decodes its transfer
 * encoding, and detects text and language, and then Parse flags a missing closing delimiter and
 * picks the root part. DecodeTransfer is public so a part can be decoded again later from its
 * stored offset and length. The only shared state is the read-only IndentedJson options.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Draretix.Misc;

namespace Draretix.Desktop.Services.Formatters.MultipartRelated;

/// <summary>
/// Pure splitting/decoding logic for multipart/related bodies (RFC 2387)
/// </summary>
public static class MultipartRelatedParser
{
    /// <summary>
    /// Compared against the parsed media type case-insensitively, so "Multipart/Related" is
    /// accepted too.
    /// </summary>
    public const string MediaType = "multipart/related";

    /// <summary>
    /// Parses a multipart/related body. Returns null when the content type is not multipart/related.
    /// </summary>
    public static MultipartRelatedResult? Parse(
        ReadOnlySpan<byte> body,
        string contentTypeHeader,
        bool isRequest,
        string title,
        int maxTextLength = 4194304)
    {
        // An unparseable header gives a null contentType and therefore a null result.
        var contentType = MimeContentType.Parse(contentTypeHeader);

        if (contentType == null || !contentType.MediaType.Equals(MediaType, StringComparison.OrdinalIgnoreCase))
            return null;

        // Without a boundary the body cannot be split, so the body is not treated as
        // multipart/related at all.
        string? boundary = contentType["boundary"];

        if (string.IsNullOrEmpty(boundary))
            return null;

        // The header parameters are kept even for an empty body. Start goes through the same
        // NormalizeContentId as each part's Content-ID, so the two can be compared directly.
        var result = new MultipartRelatedResult(title, isRequest, new List<MultipartRelatedPart>())
        {
            Boundary = boundary,
            RootType = contentType["type"]?.Trim().ToLowerInvariant(),
            Start = NormalizeContentId(contentType["start"]),
            StartInfo = contentType["start-info"]
        };

        // An empty body yields zero parts, RootPartIndex stays -1 and Incomplete stays false.
        if (body.Length == 0)
            return result;

        var rawParts = Split(body, boundary);

        foreach (var raw in rawParts)
        {
            // Each part's index is the count so far, so indices run 0, 1, 2… in body order.
            var part = BuildPart(body, raw, result.Parts.Count, maxTextLength);
            result.Parts.Add(part);
        }

        // A body cut off before "--boundary--", such as a truncated capture, is flagged as
        // incomplete but its parts are still returned.
        result.Incomplete = !HasClosingDelimiter(body, boundary);

        // Root resolution: Start parameter wins, otherwise first part
        if (result.Parts.Count > 0)
        {
            int rootIndex = -1;

            // The match is ordinal after normalisation, so start="<root@x>" matches a part with
            // "Content-ID: <root@x>".
            if (result.Start != null)
            {
                rootIndex = result.Parts.FindIndex(p => p.ContentId != null
                    && p.ContentId.Equals(result.Start, StringComparison.Ordinal));
            }

            // With no Start parameter, or a Start that matches no part, the first part becomes the
            // root.
            if (rootIndex < 0)
                rootIndex = 0;

            result.RootPartIndex = rootIndex;
            result.Parts[rootIndex].IsRoot = true;
        }

        return result;
    }

    /// <summary>
    /// Decodes a part body per its Content-Transfer-Encoding. base64 without valid padding falls back to the raw bytes.
    /// </summary>
    public static byte[] DecodeTransfer(ReadOnlySpan<byte> content, string? transferEncoding)
    {
        // A null encoding or one not listed here, such as "7bit" or "binary", is returned as an
        // unchanged copy.
        switch (transferEncoding?.Trim().ToLowerInvariant())
        {
            case "base64":
                // If base64 decoding fails, the raw bytes are returned so the part is still saved
                // or shown.
                return DecodeBase64(content) ?? content.ToArray();
            case "quoted-printable":
                return DecodeQuotedPrintable(content);
            default:
                return content.ToArray();
        }
    }

    /// <summary>
    /// Shared options used by TryFormat to re-serialise JSON with indentation.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions IndentedJson = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// All three values are absolute offsets into the body. HeaderStart to ContentStart is the
    /// header block and ContentStart to ContentEnd is the still-encoded content.
    /// </summary>
    internal readonly record struct RawPart(int HeaderStart, int ContentStart, int ContentEnd);

    /// <summary>
    /// Splits a multipart body on its boundary delimiters. Boundary markers are only accepted at the start of a line.
    /// </summary>
    internal static List<RawPart> Split(ReadOnlySpan<byte> body, string boundary)
    {
        byte[] delimiter = Encoding.ASCII.GetBytes("--" + boundary);
        List<RawPart> parts = new();

        // Any preamble before the first delimiter is skipped because the search starts there.
        int position = FindDelimiterAtLineStart(body, delimiter, 0);
        while (position >= 0)
        {
            // "after" points just past "--boundary". If it is followed by "--", this is the
            // closing delimiter and the loop stops, so any epilogue is ignored.
            int after = position + delimiter.Length;

            // Closing delimiter: --boundary--
            if (after + 1 < body.Length && body[after] == (byte) '-' && body[after + 1] == (byte) '-')
                break;

            // Skip an optional transport-padding suffix on the delimiter line
            int afterSpace = after;
            // The CR and the LF are each optional, so both CRLF and bare-LF delimiter lines are
            // accepted.
            while (afterSpace < body.Length && (body[afterSpace] == (byte) ' ' || body[afterSpace] == (byte) '\t'))
                afterSpace++;
            if (afterSpace < body.Length && body[afterSpace] == (byte) '\r')
                afterSpace++;
            if (afterSpace < body.Length && body[afterSpace] == (byte) '\n')
                afterSpace++;

            int headerStart = afterSpace;

            // A delimiter at the very end of the body with nothing after it still adds an empty
            // part located at body.Length.
            if (headerStart >= body.Length)
            {
                parts.Add(new RawPart(body.Length, body.Length, body.Length));
                break;
            }

            // The search is restricted to line starts, so the boundary text appearing mid-line
            // inside content does not split the part.
            int next = FindDelimiterAtLineStart(body, delimiter, headerStart);
            // With no further delimiter, the content runs to the end of the body, as in a
            // truncated body.
            int contentEnd = next < 0 ? body.Length : next;

            // Strip the line ending preceding the next boundary
            if (contentEnd > headerStart && body[contentEnd - 1] == (byte) '\n')
                contentEnd--;
            // At most one line ending is removed. For "abc\r\n--b", the LF is dropped first, then
            // the CR, so the content ends right after "c".
            if (contentEnd > headerStart && body[contentEnd - 1] == (byte) '\r')
                contentEnd--;

            // FindHeaderEnd returns a length relative to headerStart, which is added back to make
            // ContentStart absolute.
            int headerEnd = FindHeaderEnd(body.Slice(headerStart, contentEnd - headerStart));
            parts.Add(new RawPart(headerStart, headerStart + headerEnd, contentEnd));

            if (next < 0)
                break;

            // The loop continues from the delimiter just found, which is examined again as the
            // start of the next part.
            position = next;
        }

        return parts;
    }

    private static bool HasClosingDelimiter(ReadOnlySpan<byte> body, string boundary)
    {
        byte[] closing = Encoding.ASCII.GetBytes("--" + boundary + "--");
        int last = body.LastIndexOf(closing);

        // Only the last occurrence is checked, and it counts only at the start of the body or
        // right after an LF.
        return last >= 0 && (last == 0 || body[last - 1] == (byte) '\n');
    }

    private static int FindDelimiterAtLineStart(ReadOnlySpan<byte> body, ReadOnlySpan<byte> delimiter, int from)
    {
        // The loop stops once too few bytes remain to hold the delimiter.
        while (from <= body.Length - delimiter.Length)
        {
            int index = body.Slice(from).IndexOf(delimiter);

            if (index < 0)
                return -1;

            int absolute = from + index;

            // A match counts only at offset 0 or right after an LF; otherwise the search continues
            // one byte further on.
            if (absolute == 0 || body[absolute - 1] == (byte) '\n')
                return absolute;

            from = absolute + 1;
        }

        return -1;
    }

    /// <summary>
    /// Returns the length of the part header block including its terminating blank line (lenient of CRLF / LF).
    /// </summary>
    private static int FindHeaderEnd(ReadOnlySpan<byte> part)
    {
        if (part.Length == 0)
            return 0;

        // A part that begins with a blank line has no headers, so only that line ending is
        // consumed.
        if (part[0] == (byte) '\n')
            return 1;

        if (part[0] == (byte) '\r' && part.Length > 1 && part[1] == (byte) '\n')
            return 2;

        // Both separators are searched and the earlier one wins. In "A: b\r\n\r\nbody", crlf is 4,
        // so the header block is 8 bytes long.
        int crlf = part.IndexOf("\r\n\r\n"u8);
        int lf = part.IndexOf("\n\n"u8);

        if (crlf >= 0 && (lf < 0 || crlf <= lf))
            return crlf + 4;

        if (lf >= 0)
            return lf + 2;

        // Without a blank line the whole part counts as headers and its content is empty.
        return part.Length;
    }

    private static MultipartRelatedPart BuildPart(ReadOnlySpan<byte> body, RawPart raw, int index,
        int maxTextLength)
    {
        // Header bytes are decoded as UTF-8 regardless of the part's charset.
        var headers = ParseHeaders(Encoding.UTF8.GetString(body.Slice(raw.HeaderStart,
            raw.ContentStart - raw.HeaderStart)));
        var content = body.Slice(raw.ContentStart, raw.ContentEnd - raw.ContentStart);

        // Offset and Length describe the raw, still-encoded slice that
        // SaveMultipartRelatedPartAction later cuts out again. RawHeader is rebuilt from the
        // parsed dictionary, so its names are lower-cased, folded lines are joined and a repeated
        // header appears once.
        var part = new MultipartRelatedPart(index, raw.ContentStart, content.Length)
        {
            RawHeader = string.Join("\r\n", headers.Select(h => h.Key + ": " + h.Value))
        };

        // The keys were lower-cased by ParseHeaders, and the dictionary ignores case as well.
        headers.TryGetValue("content-type", out string? contentType);
        headers.TryGetValue("content-id", out string? contentId);
        headers.TryGetValue("content-transfer-encoding", out string? transferEncoding);
        headers.TryGetValue("content-disposition", out string? contentDisposition);
        headers.TryGetValue("content-location", out string? contentLocation);

        part.ContentType = contentType;
        // Angle brackets are stripped so the id can be matched against the Start parameter in
        // Parse.
        part.ContentId = NormalizeContentId(contentId);
        // Lower-cased so DecodeTransfer's switch and later saves see a consistent value.
        part.TransferEncoding = transferEncoding?.Trim().ToLowerInvariant();
        part.ContentDisposition = contentDisposition;
        part.ContentLocation = contentLocation;

        var mime = MimeContentType.Parse(contentType);
        part.MediaType = mime?.MediaType;
        part.Charset = mime?["charset"];

        if (contentDisposition != null)
        {
            // The disposition is prefixed with a dummy "x/" media type so the content-type parser
            // can read its parameters. "filename" is preferred over "name".
            var disposition = MimeContentType.Parse("x/" + contentDisposition);
            part.FileName = disposition?["filename"] ?? disposition?["name"];
        }

        // The whole part is decoded even when it exceeds maxTextLength, so DecodedLength reports
        // the full size.
        byte[] decoded = DecodeTransfer(content, part.TransferEncoding);
        part.DecodedLength = decoded.Length;
        part.IsText = DetectText(part.MediaType, decoded);

        if (!part.IsText)
            return part;

        var encoding = ResolveEncoding(part.Charset);
        // Only the first maxTextLength bytes are turned into text; with the default that is the
        // first 4194304 bytes.
        var decodedSpan = decoded.Length > maxTextLength ? decoded.AsSpan(0, maxTextLength) : decoded.AsSpan();
        // A leading byte-order-mark character left by decoding is removed.
        string text = encoding.GetString(decodedSpan).TrimStart('\uFEFF');

        part.Text = text;
        part.Language = DetectLanguage(part.MediaType, text);

        // Only text that was not truncated is pretty-printed; truncated text keeps FormattedText
        // null.
        if (decoded.Length <= maxTextLength)
            part.FormattedText = TryFormat(part.Language, text);

        return part;
    }

    /// <summary>
    /// Parses a header block (CRLF or LF separated) into lower-cased name -&gt; unfolded value.
    /// </summary>
    internal static Dictionary<string, string> ParseHeaders(string headerBlock)
    {
        Dictionary<string, string> result = new(StringComparer.OrdinalIgnoreCase);
        // The block is split on LF and any trailing CR is trimmed per line, so CRLF and LF blocks
        // parse the same.
        var lines = headerBlock.Split('\n');
        string? currentName = null;
        StringBuilder currentValue = new();

        // Stores the pending header. A later header with the same name overwrites an earlier one.
        void Flush()
        {
            if (currentName != null)
                result[currentName.ToLowerInvariant()] = currentValue.ToString().Trim();

            currentName = null;
            currentValue.Clear();
        }

        foreach (var rawLine in lines)
        {
            string line = rawLine.TrimEnd('\r');

            // Blank lines, including the one ending the header block, are skipped.
            if (line.Length == 0)
                continue;

            // A line starting with a space or tab continues the previous header and is appended
            // after a single space.
            if ((line[0] == ' ' || line[0] == '\t') && currentName != null)
            {
                currentValue.Append(' ').Append(line.Trim());
                continue;
            }

            Flush();

            int colon = line.IndexOf(':');

            // A line with no colon, or a colon in first position, is dropped.
            if (colon <= 0)
                continue;

            currentName = line.Substring(0, colon).Trim();
            currentValue.Append(line.Substring(colon + 1).Trim());
        }

        Flush();

        return result;
    }

    /// <summary>
    /// "&lt;a@b&gt;" becomes "a@b", while "&lt;&gt;" and whitespace-only input become null.
    /// </summary>
    internal static string? NormalizeContentId(string? value)
    {
        if (value == null)
            return null;

        string trimmed = value.Trim();

        if (trimmed.Length >= 2 && trimmed[0] == '<' && trimmed[trimmed.Length - 1] == '>')
            trimmed = trimmed.Substring(1, trimmed.Length - 2);

        return trimmed.Length == 0 ? null : trimmed;
    }

    private static bool DetectText(string? mediaType, ReadOnlySpan<byte> decoded)
    {
        // An empty part counts as text, so it is rendered as empty text rather than as binary.
        if (decoded.Length == 0)
            return true;

        if (mediaType != null)
        {
            // The known textual types are checked before the binary list, and all comparisons are
            // ordinal and case-sensitive.
            if (mediaType.StartsWith("text/", StringComparison.Ordinal)
                || mediaType.Contains("xml", StringComparison.Ordinal)
                || mediaType.Contains("json", StringComparison.Ordinal)
                || mediaType.Contains("javascript", StringComparison.Ordinal)
                || mediaType.EndsWith("/x-www-form-urlencoded", StringComparison.Ordinal))
                return true;

            if (mediaType.StartsWith("image/", StringComparison.Ordinal)
                || mediaType.StartsWith("audio/", StringComparison.Ordinal)
                || mediaType.StartsWith("video/", StringComparison.Ordinal)
                || mediaType == "application/octet-stream"
                || mediaType == "application/pdf"
                || mediaType == "application/zip"
                || mediaType == "application/gzip")
                return false;
        }

        // For unknown or missing media types, the decision comes from inspecting the decoded
        // bytes.
        return ArrayTextUtilities.IsText(decoded, 4096, null);
    }

    private static string DetectLanguage(string? mediaType, string text)
    {
        if (mediaType != null)
        {
            // "json" is tested before "xml", and "text/html" is tested before the generic xml
            // check.
            if (mediaType.Contains("json", StringComparison.Ordinal))
                return "json";

            if (mediaType == "text/html")
                return "html";

            if (mediaType.Contains("xml", StringComparison.Ordinal))
                return "xml";
        }

        // With no telling media type, a first non-blank "<" gives xml and a "{" or "[" gives json.
        var trimmed = text.AsSpan().TrimStart();

        if (trimmed.Length > 0)
        {
            if (trimmed[0] == '<')
                return "xml";

            if (trimmed[0] == '{' || trimmed[0] == '[')
                return "json";
        }

        return "plaintext";
    }

    /// <summary>
    /// Returns null both when parsing fails and when formatting changes nothing, so a non-null
    /// result always differs from the input.
    /// </summary>
    private static string? TryFormat(string language, string text)
    {
        try
        {
            if (language == "xml")
            {
                var document = XDocument.Parse(text);
                var settings = new XmlWriterSettings
                {
                    Indent = true,
                    IndentChars = "  ",
                    OmitXmlDeclaration = true,
                    NewLineHandling = NewLineHandling.Replace
                };

                var builder = new StringBuilder();

                // The writer omits the declaration, so the original one is written by hand ahead
                // of the indented body.
                if (document.Declaration != null)
                    builder.Append(document.Declaration).Append(Environment.NewLine);

                using (var writer = XmlWriter.Create(builder, settings))
                    document.Save(writer);

                string formatted = builder.ToString();

                return formatted == text ? null : formatted;
            }

            if (language == "json")
            {
                using var document = System.Text.Json.JsonDocument.Parse(text);
                string formatted = System.Text.Json.JsonSerializer.Serialize(document, IndentedJson);

                return formatted == text ? null : formatted;
            }
        }
        catch
        {
            // Malformed body, keep the plain text rendering
        }

        return null;
    }

    /// <summary>
    /// An empty or unknown charset falls back to UTF-8. Surrounding quotes are removed, so
    /// "\"iso-8859-1\"" resolves to iso-8859-1.
    /// </summary>
    private static Encoding ResolveEncoding(string? charset)
    {
        if (string.IsNullOrWhiteSpace(charset))
            return Encoding.UTF8;

        try
        {
            return Encoding.GetEncoding(charset.Trim().Trim('"'));
        }
        catch
        {
        }

        return Encoding.UTF8;
    }

    /// <summary>
    /// Decodes base64 tolerating whitespace; returns null when the input has invalid padding.
    /// </summary>
    private static byte[]? DecodeBase64(ReadOnlySpan<byte> content)
    {
        try
        {
            return Convert.FromBase64String(Encoding.ASCII.GetString(content));
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Quoted-printable decoding: "=XX" with two hex digits becomes one byte, and "=" followed by
    /// LF or CRLF is a soft line break that is dropped.
    /// </summary>
    private static byte[] DecodeQuotedPrintable(ReadOnlySpan<byte> content)
    {
        using MemoryStream output = new(content.Length);

        for (int index = 0; index < content.Length; index++)
        {
            byte current = content[index];

            if (current != (byte) '=')
            {
                output.WriteByte(current);
                continue;
            }

            // A soft line break ends a line without adding anything to the output.
            if (index + 1 < content.Length && content[index + 1] == (byte) '\n')
            {
                index += 1;
                continue;
            }

            if (index + 2 < content.Length && content[index + 1] == (byte) '\r'
                && content[index + 2] == (byte) '\n')
            {
                index += 2;
                continue;
            }

            // "=41" gives (4 << 4) | 1 = 0x41. Lower-case hex digits are accepted as well.
            if (index + 2 < content.Length && IsHex(content[index + 1]) && IsHex(content[index + 2]))
            {
                output.WriteByte((byte) ((HexValue(content[index + 1]) << 4) | HexValue(content[index + 2])));
                index += 2;
                continue;
            }

            // An "=" that starts neither a soft break nor a hex escape is copied through
            // unchanged.
            output.WriteByte(current);
        }

        return output.ToArray();
    }

    private static bool IsHex(byte b)
    {
        return b is >= (byte) '0' and <= (byte) '9' or >= (byte) 'A' and <= (byte) 'F'
            or >= (byte) 'a' and <= (byte) 'f';
    }

    private static int HexValue(byte b)
    {
        // Callers check IsHex first, so anything that is neither a digit nor a lower-case letter
        // here is an upper-case A to F.
        if (b is >= (byte) '0' and <= (byte) '9')
            return b - (byte) '0';

        if (b is >= (byte) 'a' and <= (byte) 'f')
            return b - (byte) 'a' + 10;

        return b - (byte) 'A' + 10;
    }
}
