/*
 * Lazily reads and decodes an exchange's response body, either from an archive through a stream
 * factory or from text given up front. The first GetResponseText call opens the stream, reads up
 * to MaxBytes, picks an encoding from the content-type charset and caches the string. Later calls
 * return that cached text even if they pass a different content type.
 */
using System.IO;
using System.Text;
using Draretix.Readers;

namespace Draretix.SecurityAnalysis;

/// <summary>
/// Decoded response body of an exchange, read from the archive on first text access.
/// </summary>
public sealed class ExchangeBodies
{
    /// <summary>
    /// One byte more than this is read, so a body of exactly this size is not marked truncated.
    /// </summary>
    public const int MaxBytes = 256 * 1024;

    private readonly Func<Stream?>? _openResponse;

    private string? _responseText;
    private bool _responseRead;

    private ExchangeBodies(Func<Stream?>? openResponse, string? responseText)
    {
        _openResponse = openResponse;
        _responseText = responseText;
        // FromText instances start out as already read, so the null-forgiving open delegate in
        // GetResponseText is never invoked for them.
        _responseRead = openResponse is null;
    }

    public bool ResponseTruncated { get; private set; }

    /// <summary>
    /// Stays false after a read attempt that found no stream or hit a caught I/O error.
    /// </summary>
    public bool ResponseRead => _responseRead && _responseText is not null;

    public static ExchangeBodies FromArchive(IArchiveReader reader, int exchangeId)
    {
        return new ExchangeBodies(() => reader.GetDecodedResponseBody(exchangeId), responseText: null);
    }

    public static ExchangeBodies FromText(string responseText)
    {
        return new ExchangeBodies(openResponse: null, responseText);
    }

    internal ReadOnlyMemory<char> GetResponseText(ReadOnlySpan<char> contentType)
    {
        if (!_responseRead)
        {
            _responseRead = true;
            _responseText = Read(_openResponse!, EncodingOf(contentType));
        }

        return _responseText.AsMemory();
    }

    private string? Read(Func<Stream?> open, Encoding encoding)
    {
        try
        {
            using var stream = open();

            if (stream is null)
                return null;

            // The extra byte tells an oversized body from one of exactly MaxBytes: a 300,000-byte
            // body fills all 262,145 bytes, sets ResponseTruncated and decodes only the first
            // 262,144.
            var buffer = new byte[MaxBytes + 1];
            var count = stream.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);

            if (count > MaxBytes)
            {
                ResponseTruncated = true;
                count = MaxBytes;
            }

            return encoding.GetString(buffer, 0, count);
        }
        catch (Exception ex) when (ex is IOException
                                    or InvalidDataException
                                    or UnauthorizedAccessException
                                    or NotSupportedException)
        {
            // Body file missing, not stored, or unreadable: treated as no text.
            return null;
        }
    }

    private static Encoding EncodingOf(ReadOnlySpan<char> contentType)
    {
        // Takes the text after "charset=" up to the next ';' or space and strips quotes, so
        // `text/html; charset="ISO-8859-1"` gives ISO-8859-1; a missing or unrecognised charset
        // falls back to UTF-8.
        var position = contentType.IndexOf("charset=".AsSpan(), StringComparison.OrdinalIgnoreCase);

        if (position < 0)
            return Encoding.UTF8;

        var charset = contentType[(position + "charset=".Length)..];
        var end = charset.IndexOfAny([';', ' ']);

        if (end >= 0)
            charset = charset[..end];

        charset = charset.Trim('"');

        if (charset.Equals("utf-8".AsSpan(), StringComparison.OrdinalIgnoreCase))
            return Encoding.UTF8;

        try
        {
            return Encoding.GetEncoding(charset.ToString());
        }
        catch (ArgumentException)
        {
            return Encoding.UTF8;
        }
    }
}
