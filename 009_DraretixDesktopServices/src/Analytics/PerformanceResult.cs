/*
 * Carries what PerformanceAnalyzer.Analyze computes: merged latency, byte totals, the exchange
 * count and list, the overall window and duration, and the per-host breakdown. Values are fixed at
 * construction.
 */
namespace Draretix.Desktop.Services.Analytics;

public class PerformanceResult(
    int cumulativeLatency,
    long cumulativeBytesReceived,
    long cumulativeBytesSent,
    int exchangeCount,
    List<ExchangeInfoExtend> exchanges,
    DateTime? begin,
    DateTime? end,
    long? overallDuration,
    List<HostDistribution> hostDistributions
)
{
    public int CumulativeLatency { get; } = cumulativeLatency;
    public long CumulativeBytesReceived { get; } = cumulativeBytesReceived;
    public long CumulativeBytesSent { get; } = cumulativeBytesSent;
    public int ExchangeCount { get; } = exchangeCount;
    public List<ExchangeInfoExtend> Exchanges { get; } = exchanges;
    /// <summary>
    /// Begin and End hold default DateTime rather than null when no exchange recorded that bound.
    /// </summary>
    public DateTime? Begin { get; } = begin;
    public DateTime? End { get; } = end;
    public long? OverallDuration { get; } = overallDuration;
    public List<HostDistribution> HostDistributions { get; } = hostDistributions;
}
