namespace Draretix.Readers
{
    /// <summary>
    /// Read access to a capture archive. Streams returned are owned by the caller.
    /// </summary>
    public interface IArchiveReader : IDisposable
    {
        ArchiveMetaInformation ReadMetaInformation();

        ExchangeInfo? ReadExchange(int exchangeId);

        IEnumerable<ExchangeInfo> ReadAllExchanges();

        ConnectionInfo? ReadConnection(int connectionId);

        IEnumerable<ConnectionInfo> ReadAllConnections();

        bool HasRequestBody(int exchangeId);

        bool HasResponseBody(int exchangeId);

        /// <summary>Length of the stored request body (as transferred); 0 when none.</summary>
        long GetRequestBodyLength(int exchangeId);

        /// <summary>Length of the stored response body (as transferred); 0 when none.</summary>
        long GetResponseBodyLength(int exchangeId);

        /// <summary>Request body as transferred (content-encoding kept); null when not stored.</summary>
        Stream? GetRequestBody(int exchangeId);

        /// <summary>Response body as transferred (content-encoding kept); null when not stored.</summary>
        Stream? GetResponseBody(int exchangeId);

        /// <summary>Request body with its content-encoding removed; null when not stored.</summary>
        Stream? GetDecodedRequestBody(int exchangeId);

        /// <summary>Response body with its content-encoding removed; null when not stored.</summary>
        Stream? GetDecodedResponseBody(int exchangeId);

        bool HasCapture(int connectionId);

        /// <summary>The raw packet capture (pcapng) of a connection; null when none.</summary>
        Stream? GetRawCaptureStream(int connectionId);

        /// <summary>The TLS key log (NSS format) of a connection's capture; null when none.</summary>
        Stream? GetRawCaptureKeyStream(int connectionId);
    }
}
