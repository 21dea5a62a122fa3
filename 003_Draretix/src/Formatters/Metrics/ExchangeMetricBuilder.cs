using Draretix.Readers;

namespace Draretix.Formatters.Metrics;

/// <summary>
/// Builds the timing phases of an exchange stored in an archive.
/// </summary>
public class ExchangeMetricBuilder
{
    /// <returns>Null when the archive holds no such exchange.</returns>
    public ExchangeMetricInfo? Get(int exchangeId, IArchiveReader archiveReader)
    {
        var exchange = archiveReader.ReadExchange(exchangeId);

        if (exchange == null)
            return null;

        var connection = exchange.ConnectionId == 0 ? null : archiveReader.ReadConnection(exchange.ConnectionId);

        return new ExchangeMetricInfo(exchangeId, exchange.Metrics, connection);
    }
}
