/*
 * Aggregates ExchangeInfoExtend lists into totals. The overall window takes the earliest recorded
 * start and latest recorded end. Latency merges overlapping windows so concurrent exchanges are
 * not counted twice. Byte totals add header lengths to payloads. The host breakdown groups by
 * KnownAuthority and reruns the same computations per group.
 */
namespace Draretix.Desktop.Services.Analytics;

public static class PerformanceAnalyzerHelper
{
    public static (DateTime? overallStart, DateTime? overallEnd, long? duration) ComputeCumulativeTotalProcessing(ICollection<ExchangeInfoExtend> exchanges)
    {
        // DefaultIfEmpty supplies one default DateTime when no exchange has the bound, so Min and
        // Max return that instead of throwing; the returned start and end are then default, not
        // null.
        var overallStart
            = exchanges.Where(s => s.OverallStart != default)
                .Select(s => s.OverallStart).DefaultIfEmpty()
                .Min(s => s);

        var overallEnd
            = exchanges.Where(s => s.OverallEnd != default)
                .Select(s => s.OverallEnd).DefaultIfEmpty()
                .Max(s => s);

        // Duration is null unless both bounds were found.
        var overallDuration
            = overallStart != default && overallEnd != default
                ? (long?) (overallEnd - overallStart).TotalMilliseconds
                : null;

        return (overallStart, overallEnd, overallDuration);
    }
    
    public static int ComputeCumulativeLatency(IEnumerable<ExchangeInfoExtend> exchanges)
    {
        // Only exchanges with both bounds count; sorting by Start then End lets one forward pass
        // merge every overlap.
        var cumulativeLatency
            = exchanges
                .Where(e  => e.Start != default && e.End != default)
                .OrderBy(e => e.Start)
                .ThenBy(e => e.End)
                .ToArray()
                .Select(s => new Interval(s.Start, s.End))
                .ToArray();

        // We need to calculate the latency of the merged interval
        // merge interval where interval are overlapping s
        var totalLatency = 0;
        
        if (cumulativeLatency.Any())
        {
            var current = cumulativeLatency.First();
            var mergedIntervals = new List<Interval>();

            foreach (var next in cumulativeLatency.Skip(1))
            {
                // Strictly less, so a window starting exactly at current.End opens a new merged
                // window, which gives the same total because the gap is zero.
                if (next.Start < current.End)
                {
                    // A window lying wholly inside current is absorbed without changing it.
                    if (next.End >= current.End)
                    {
                        current = new Interval(current.Start, next.End);
                    }
                }
                else
                {
                    mergedIntervals.Add(current);
                    current = next;
                }
            }

            // The last open window is never added inside the loop, so it is added here.
            mergedIntervals.Add(current);
            // Windows 0–100, 50–150 and 200–250 ms merge into 0–150 and 200–250, giving 200
            // instead of the plain sum of 250; each merged span is truncated to whole milliseconds
            // before summing.
            totalLatency = mergedIntervals.Sum(i => (int) (i.End - i.Start).TotalMilliseconds);
        }

        return totalLatency;
    }
    
    public static long ComputeCumulativeSent(IEnumerable<ExchangeInfoExtend> exchanges)
    {
        // A payload of -1 adds nothing; every exchange counts, whether or not it has timing.
        return exchanges.Sum(e => e.RequestHeaderLength + (e.SentPayload == -1 ? 0 : e.SentPayload));
    }
    
    public static long ComputeCumulativeReceived(IEnumerable<ExchangeInfoExtend> exchanges)
    {
        return exchanges.Sum(e => e.ResponseHeaderLength + (e.ReceivedPayload == -1 ? 0 : e.ReceivedPayload));
    }

    public static List<HostDistribution> ComputeHostDistribution(List<ExchangeInfoExtend> exchanges)
    {
        // Hosts are sorted by exchange count, most first; OrderByDescending is stable, so ties
        // keep the order in which each host first appears.
        return exchanges.GroupBy(g => g.Exchange.KnownAuthority)
                .Select(s =>
                    CreateFrom(s.Key, s.ToList()))
                .OrderByDescending(r => r.ExchangeCount)
                .ToList();
    }
    
    /// <summary>
    /// Runs the same computations as the whole-list analysis, limited to one host's exchanges.
    /// </summary>
    private static HostDistribution CreateFrom(string host, List<ExchangeInfoExtend> exchanges)
    {
        var cumulativeLatency = ComputeCumulativeLatency(exchanges);
        var cumulativeSent = ComputeCumulativeSent(exchanges);
        var cumulativeReceived = ComputeCumulativeReceived(exchanges);
        
        var (min, max, total) = ComputeCumulativeTotalProcessing(exchanges);

        return new HostDistribution(
            host,
            cumulativeLatency,
            cumulativeReceived,
            cumulativeSent,
            exchanges.Select(e => e.Exchange.Id).ToList(),
            min,
            max,
            total
        );
    }
    
}
