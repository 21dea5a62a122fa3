/*
 * Holds one host's totals as built by PerformanceAnalyzerHelper: merged latency, bytes sent and
 * received, ids of the grouped exchanges, and their overall time window and duration.
 */
namespace Draretix.Desktop.Services.Analytics;

public class HostDistribution(
    string host,
    int cumulativeLatency,
    long cumulativeBytesReceived,
    long cumulativeBytesSent,
    List<int> exchangeIds,
    DateTime? minStart,
    DateTime? maxEnd,
    long? totalProcessing
    )
{
    public string Host { get; } = host;
    public int CumulativeLatency { get; } = cumulativeLatency;
    public long CumulativeBytesReceived { get; } = cumulativeBytesReceived;
    public long CumulativeBytesSent { get; } = cumulativeBytesSent;
    public List<int> ExchangeIds { get; set; } = exchangeIds;
    /// <summary>
    /// Always follows ExchangeIds, so replacing the list through its setter changes this count.
    /// </summary>
    public int ExchangeCount => ExchangeIds.Count;
    public DateTime? MinStart { get; } = minStart;
    public DateTime? MaxEnd { get; } = maxEnd;
    public long? TotalProcessing { get; } = totalProcessing;
}
