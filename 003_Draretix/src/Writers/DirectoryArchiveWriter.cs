using System.Text.Json;
using Draretix.Readers;

namespace Draretix.Writers
{
    /// <summary>
    /// Writes an archive directory that <see cref="DirectoryArchiveReader"/> reads (layout in
    /// <see cref="DirectoryArchiveHelper"/>). Each exchange or connection record is replaced whole
    /// on every update, so an update is a second call with the same id.
    /// </summary>
    public class DirectoryArchiveWriter
    {
        private static readonly object PropertyLock = new();

        private readonly ArchiveMetaInformation? _initialMetaInformation;

        public DirectoryArchiveWriter(string workingDirectory, ArchiveMetaInformation? initialMetaInformation = null)
        {
            WorkingDirectory = workingDirectory;
            _initialMetaInformation = initialMetaInformation;
        }

        public string WorkingDirectory { get; }

        /// <summary>Raised after an exchange record is on disk.</summary>
        public event Action<ExchangeInfo>? ExchangeUpdated;

        /// <summary>Raised after a connection record is on disk.</summary>
        public event Action<ConnectionInfo>? ConnectionUpdated;

        /// <summary>Creates the directory layout and, when given, the initial meta information.</summary>
        public void Init()
        {
            Directory.CreateDirectory(DirectoryArchiveHelper.GetExchangeDirectory(WorkingDirectory));
            Directory.CreateDirectory(DirectoryArchiveHelper.GetConnectionDirectory(WorkingDirectory));

            if (_initialMetaInformation != null && !File.Exists(DirectoryArchiveHelper.GetMetaPath(WorkingDirectory)))
            {
                lock (PropertyLock)
                    WriteMeta(_initialMetaInformation);
            }
        }

        /// <summary>Writes (or replaces) the record of an exchange.</summary>
        public void Update(ExchangeInfo exchange)
        {
            ArchiveSerializer.Serialize(DirectoryArchiveHelper.GetExchangePath(WorkingDirectory, exchange.Id), exchange);
            ExchangeUpdated?.Invoke(exchange);
        }

        /// <summary>Writes (or replaces) the record of a connection.</summary>
        public void Update(ConnectionInfo connection)
        {
            ArchiveSerializer.Serialize(DirectoryArchiveHelper.GetConnectionPath(WorkingDirectory, connection.Id), connection);
            ConnectionUpdated?.Invoke(connection);
        }

        /// <summary>Creates (or truncates) the request body file of an exchange; the body is stored as transferred.</summary>
        public Stream CreateRequestBody(int exchangeId)
        {
            return Create(DirectoryArchiveHelper.GetRequestBodyPath(WorkingDirectory, exchangeId));
        }

        /// <summary>Creates (or truncates) the response body file of an exchange; the body is stored as transferred.</summary>
        public Stream CreateResponseBody(int exchangeId)
        {
            return Create(DirectoryArchiveHelper.GetResponseBodyPath(WorkingDirectory, exchangeId));
        }

        /// <summary>Creates (or truncates) the raw capture (pcapng) of a connection.</summary>
        public Stream CreateRawCapture(int connectionId)
        {
            return Create(DirectoryArchiveHelper.GetCapturePath(WorkingDirectory, connectionId));
        }

        /// <summary>Creates (or truncates) the TLS key log (NSS format) of a connection's capture.</summary>
        public Stream CreateRawCaptureKey(int connectionId)
        {
            return Create(DirectoryArchiveHelper.GetCaptureKeyPath(WorkingDirectory, connectionId));
        }

        /// <summary>
        /// Sets an archive property (null removes it). Returns true only when the stored value changed.
        /// </summary>
        public bool UpdateProperty(string key, string? value)
        {
            lock (PropertyLock)
            {
                var meta = new DirectoryArchiveReader(WorkingDirectory, true).ReadMetaInformation();

                if (value == null)
                {
                    if (!meta.Properties.Remove(key))
                        return false;
                }
                else
                {
                    if (meta.Properties.TryGetValue(key, out var existing) && existing == value)
                        return false;

                    meta.Properties[key] = value;
                }

                WriteMeta(meta);
                return true;
            }
        }

        private void WriteMeta(ArchiveMetaInformation meta)
        {
            ArchiveSerializer.WriteAtomically(
                DirectoryArchiveHelper.GetMetaPath(WorkingDirectory),
                JsonSerializer.SerializeToUtf8Bytes(meta, DirectoryArchiveMetaJson.Options));
        }

        private static Stream Create(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            return new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
        }
    }
}
