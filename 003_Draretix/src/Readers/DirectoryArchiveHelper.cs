/*
 * Maps an archive's base directory and numeric ids to the paths of its files, and turns entry
 * directory names back into ids. Exchange records and their two bodies share one folder named by
 * the exchange id under exchanges. Each connection record has its own id folder under connections.
 * Captures and their key logs sit flat in captures, named by connection id. Readers rebuild these
 * paths on every call, so writers and readers must use the same helpers for files to be found.
 */
namespace Draretix.Readers
{
    /// <summary>
    /// Layout of a directory archive:
    /// <c>exchanges/&lt;id&gt;/ex-&lt;id&gt;.mpack</c> with the bodies <c>req-&lt;id&gt;.data</c> and
    /// <c>res-&lt;id&gt;.data</c> beside it, <c>connections/&lt;id&gt;/con-&lt;id&gt;.mpack</c>,
    /// raw captures <c>captures/&lt;connectionId&gt;.pcapng</c> (TLS keys <c>.nsskeylog</c>) and the
    /// archive properties in <c>meta.json</c>.
    /// </summary>
    public static class DirectoryArchiveHelper
    {
        public const string ExchangeDirectoryName = "exchanges";
        public const string ConnectionDirectoryName = "connections";
        public const string CaptureDirectoryName = "captures";
        public const string MetaFileName = "meta.json";

        public static string GetExchangeDirectory(string baseDirectory)
        {
            return Path.Combine(baseDirectory, ExchangeDirectoryName);
        }

        public static string GetConnectionDirectory(string baseDirectory)
        {
            return Path.Combine(baseDirectory, ConnectionDirectoryName);
        }

        public static string GetCaptureDirectory(string baseDirectory)
        {
            return Path.Combine(baseDirectory, CaptureDirectoryName);
        }

        public static string GetMetaPath(string baseDirectory)
        {
            return Path.Combine(baseDirectory, MetaFileName);
        }

        /// <summary>
        /// Exchange 12 resolves to exchanges/12/ex-12.mpack under the base directory, and the two
        /// body paths below reuse the same 12 folder.
        /// </summary>
        public static string GetExchangePath(string baseDirectory, int exchangeId)
        {
            return Path.Combine(GetExchangeDirectory(baseDirectory), exchangeId.ToString(), $"ex-{exchangeId}.mpack");
        }

        public static string GetRequestBodyPath(string baseDirectory, int exchangeId)
        {
            return Path.Combine(GetExchangeDirectory(baseDirectory), exchangeId.ToString(), $"req-{exchangeId}.data");
        }

        public static string GetResponseBodyPath(string baseDirectory, int exchangeId)
        {
            return Path.Combine(GetExchangeDirectory(baseDirectory), exchangeId.ToString(), $"res-{exchangeId}.data");
        }

        public static string GetConnectionPath(string baseDirectory, int connectionId)
        {
            return Path.Combine(GetConnectionDirectory(baseDirectory), connectionId.ToString(), $"con-{connectionId}.mpack");
        }

        /// <summary>
        /// Captures get no per-id folder: connection 5 gives captures/5.pcapng, and its key log is
        /// captures/5.nsskeylog.
        /// </summary>
        public static string GetCapturePath(string baseDirectory, int connectionId)
        {
            return Path.Combine(GetCaptureDirectory(baseDirectory), $"{connectionId}.pcapng");
        }

        public static string GetCaptureKeyPath(string baseDirectory, int connectionId)
        {
            return Path.Combine(GetCaptureDirectory(baseDirectory), $"{connectionId}.nsskeylog");
        }

        /// <summary>
        /// Parses the name of an entry directory: "12" gives (12, 0), "12-3" gives (12, 3).
        /// </summary>
        public static bool TryParseIds(string name, out (int exchangeId, int connectionId) ids)
        {
            ids = default;

            // Only the first dash splits the name, so in 12-3-4 the second part is 3-4, which
            // fails to parse and rejects the whole name.
            var separator = name.IndexOf('-');
            var first = separator < 0 ? name.AsSpan() : name.AsSpan(0, separator);

            // NumberStyles.None admits digits only, with no sign, spaces or separators. Values
            // beyond the int range fail, and zero is rejected, so 0 and -5 both give false.
            if (!int.TryParse(first, System.Globalization.NumberStyles.None, null, out var exchangeId) || exchangeId <= 0)
                return false;

            var connectionId = 0;

            // A trailing dash, as in 12-, leaves an empty second part, which fails to parse. The
            // second id itself may be zero, so 12-0 gives (12, 0).
            if (separator >= 0
                && !int.TryParse(name.AsSpan(separator + 1), System.Globalization.NumberStyles.None, null, out connectionId))
                return false;

            ids = (exchangeId, connectionId);
            return true;
        }
    }
}
