/*
 * Produces a PerformanceResult by running each PerformanceAnalyzerHelper computation over the
 * whole list: overall window and duration, merged latency, sent and received bytes, and a per-host
 * breakdown. The stored count is the list length, including exchanges with no timing.
 */
namespace Draretix.Desktop.Services.Analytics;

public class PerformanceAnalyzer
{
    public PerformanceResult Analyze(List<ExchangeInfoExtend> exchanges)
    {
        var (overallStart, overallEnd, overallDuration)
            = PerformanceAnalyzerHelper.ComputeCumulativeTotalProcessing(exchanges);

        var cumulativeLatency =PerformanceAnalyzerHelper.ComputeCumulativeLatency(exchanges);
        var cumulativeSent = PerformanceAnalyzerHelper.ComputeCumulativeSent(exchanges);
        var cumulativeReceived = PerformanceAnalyzerHelper.ComputeCumulativeReceived(exchanges);

        return new PerformanceResult(cumulativeLatency, cumulativeReceived, cumulativeSent, exchanges.Count, exchanges,
            overallStart, overallEnd, overallDuration, PerformanceAnalyzerHelper.ComputeHostDistribution(exchanges));
    }
}
