/*
 * Serves archive reads straight from a directory tree whose paths come from
 * DirectoryArchiveHelper, opening each file only for the call that needs it. Missing files become
 * null streams, zero lengths, false checks or a default meta object rather than errors. Listing
 * takes the numbered folders once, sorts them, then loads each record lazily and skips records
 * that come back null. A decoded body chains three steps: open the stored body, read the exchange
 * record for its content-encoding header, and wrap the stream through ContentDecoder. The caller
 * owns and disposes the stream it receives.
 */
using System.IO.Compression;
using System.Text.Json;

namespace Draretix.Readers
{
    /// <summary>
    /// Reads an archive stored as a directory (layout in <see cref="DirectoryArchiveHelper"/>).
    /// Nothing is held open between calls, so entries written meanwhile are seen.
    /// </summary>
    public class DirectoryArchiveReader : IArchiveReader
    {
        private readonly bool _leaveOpen;

        public DirectoryArchiveReader(string baseDirectory, bool leaveOpen)
        {
            BaseDirectory = baseDirectory;
            _leaveOpen = leaveOpen;
        }

        public string BaseDirectory { get; }

        public ArchiveMetaInformation ReadMetaInformation()
        {
            var path = DirectoryArchiveHelper.GetMetaPath(BaseDirectory);

            // An archive without meta.json still reads, with default properties.
            if (!File.Exists(path))
                return new ArchiveMetaInformation();

            using var stream = OpenShared(path)!;

            // Web defaults match camelCase names without regard to case. A file holding the JSON
            // literal null also falls back to defaults.
            return JsonSerializer.Deserialize<ArchiveMetaInformation>(stream, DirectoryArchiveMetaJson.Options)
                   ?? new ArchiveMetaInformation();
        }

        public ExchangeInfo? ReadExchange(int exchangeId)
        {
            return ArchiveSerializer.Deserialize<ExchangeInfo>(
                DirectoryArchiveHelper.GetExchangePath(BaseDirectory, exchangeId));
        }

        public IEnumerable<ExchangeInfo> ReadAllExchanges()
        {
            // The folder list is taken when enumeration starts, and an id whose record
            // deserializes to null is skipped rather than ending the loop.
            foreach (var id in ReadIds(DirectoryArchiveHelper.GetExchangeDirectory(BaseDirectory)))
            {
                var exchange = ReadExchange(id);

                if (exchange != null)
                    yield return exchange;
            }
        }

        public ConnectionInfo? ReadConnection(int connectionId)
        {
            return ArchiveSerializer.Deserialize<ConnectionInfo>(
                DirectoryArchiveHelper.GetConnectionPath(BaseDirectory, connectionId));
        }

        public IEnumerable<ConnectionInfo> ReadAllConnections()
        {
            foreach (var id in ReadIds(DirectoryArchiveHelper.GetConnectionDirectory(BaseDirectory)))
            {
                var connection = ReadConnection(id);

                if (connection != null)
                    yield return connection;
            }
        }

        public bool HasRequestBody(int exchangeId)
        {
            return File.Exists(DirectoryArchiveHelper.GetRequestBodyPath(BaseDirectory, exchangeId));
        }

        public bool HasResponseBody(int exchangeId)
        {
            return File.Exists(DirectoryArchiveHelper.GetResponseBodyPath(BaseDirectory, exchangeId));
        }

        public long GetRequestBodyLength(int exchangeId)
        {
            return Length(DirectoryArchiveHelper.GetRequestBodyPath(BaseDirectory, exchangeId));
        }

        public long GetResponseBodyLength(int exchangeId)
        {
            return Length(DirectoryArchiveHelper.GetResponseBodyPath(BaseDirectory, exchangeId));
        }

        public Stream? GetRequestBody(int exchangeId)
        {
            return OpenShared(DirectoryArchiveHelper.GetRequestBodyPath(BaseDirectory, exchangeId));
        }

        public Stream? GetResponseBody(int exchangeId)
        {
            return OpenShared(DirectoryArchiveHelper.GetResponseBodyPath(BaseDirectory, exchangeId));
        }

        public Stream? GetDecodedRequestBody(int exchangeId)
        {
            // The body is opened first, so when none is stored the exchange record is never read.
            var stream = GetRequestBody(exchangeId);

            if (stream == null)
                return null;

            var exchange = ReadExchange(exchangeId);

            // If a coding is unsupported, the opened stream is disposed before the exception
            // leaves, so no file handle stays open.
            return ContentDecoder.Decode(stream, ExchangeInfo.FindHeader(exchange?.RequestHeader?.Headers, "content-encoding"));
        }

        public Stream? GetDecodedResponseBody(int exchangeId)
        {
            var stream = GetResponseBody(exchangeId);

            if (stream == null)
                return null;

            var exchange = ReadExchange(exchangeId);

            return ContentDecoder.Decode(stream, ExchangeInfo.FindHeader(exchange?.ResponseHeader?.Headers, "content-encoding"));
        }

        public bool HasCapture(int connectionId)
        {
            return File.Exists(DirectoryArchiveHelper.GetCapturePath(BaseDirectory, connectionId));
        }

        public Stream? GetRawCaptureStream(int connectionId)
        {
            return OpenShared(DirectoryArchiveHelper.GetCapturePath(BaseDirectory, connectionId));
        }

        public Stream? GetRawCaptureKeyStream(int connectionId)
        {
            return OpenShared(DirectoryArchiveHelper.GetCaptureKeyPath(BaseDirectory, connectionId));
        }

        public void Dispose()
        {
            // Nothing is held open between calls.
        }

        private static IEnumerable<int> ReadIds(string directory)
        {
            // An archive without this folder lists nothing instead of throwing.
            if (!Directory.Exists(directory))
                return Array.Empty<int>();

            // Names that are not ids map to 0 and are dropped, and ids sort numerically, so 9
            // comes before 10. The result is a snapshot list. Only the first number is kept, so
            // folders 12 and 12-3 both yield 12, and that id appears twice.
            return new DirectoryInfo(directory)
                .EnumerateDirectories("*", SearchOption.TopDirectoryOnly)
                .Select(d => DirectoryArchiveHelper.TryParseIds(d.Name, out var ids) ? ids.exchangeId : 0)
                .Where(id => id > 0)
                .OrderBy(id => id)
                .ToList();
        }

        private static long Length(string path)
        {
            var file = new FileInfo(path);
            // A missing file counts as length 0, the same value an empty stored body gives.
            return file.Exists ? file.Length : 0;
        }

        private static Stream? OpenShared(string path)
        {
            try
            {
                // Sharing ReadWrite and Delete lets a writer keep appending to, replacing or
                // deleting the file while this stream is open.
                return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            }
            catch (FileNotFoundException)
            {
                // Only a missing file or folder maps to null; other failures, such as denied
                // access, still throw.
                return null;
            }
            catch (DirectoryNotFoundException)
            {
                return null;
            }
        }
    }

    internal static class DirectoryArchiveMetaJson
    {
        /// <summary>
        /// These options are built once and shared. Web defaults give camelCase, case-insensitive
        /// names, and indenting only affects JSON that is written.
        /// </summary>
        public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    }

    /// <summary>
    /// Removes an HTTP content-encoding (gzip, deflate, br; several are undone in reverse order).
    /// </summary>
    internal static class ContentDecoder
    {
        public static Stream Decode(Stream stream, string? contentEncoding)
        {
            if (string.IsNullOrWhiteSpace(contentEncoding))
                return stream;

            // Empty entries vanish and spaces are trimmed, so "gzip, ,br" gives the two codings
            // gzip and br.
            var codings = contentEncoding.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

            // Codings are listed in the order they were applied, so they are undone from last to
            // first. For gzip, br the file is first wrapped by Brotli and that by GZip, and
            // reading the outer stream yields the plain body.
            for (var i = codings.Length - 1; i >= 0; i--)
            {
                stream = codings[i].ToLowerInvariant() switch
                {
                    "identity" => stream,
                    "gzip" or "x-gzip" => new GZipStream(stream, CompressionMode.Decompress),
                    "deflate" => new ZLibStream(stream, CompressionMode.Decompress),
                    "br" => new BrotliStream(stream, CompressionMode.Decompress),
                    _ => Unsupported(stream, codings[i]),
                };
            }

            return stream;
        }

        private static Stream Unsupported(Stream stream, string coding)
        {
            // The chain built so far is disposed before throwing, since the caller never receives
            // it.
            stream.Dispose();
            throw new NotSupportedException($"Content-Encoding '{coding}' is not supported");
        }
    }
}
