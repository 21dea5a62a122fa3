/*
 * Wraps one captured exchange with the timing and size figures the analytics code aggregates.
 * CreateFrom sets the latency window from request-header-sent to response-header-start. It sets
 * the overall window from request-header-sending to response-body-end, falling back to
 * response-header-end when body end is unset. Body lengths come from the archive reader, and
 * header lengths are set afterwards by the object initializer. The constructor clamps payloads,
 * derives TotalProcessing and copies TsSending and TsDone from the entry.
 */
using Draretix.Desktop.Services.Models;
using Draretix.Readers;

namespace Draretix.Desktop.Services.Analytics;

public record ExchangeInfoExtend
{
    public ExchangeInfoExtend(
        ExchangeEntry exchange,
        DateTime Start,
        DateTime End,
        DateTime OverallStart,
        DateTime OverallEnd,
        long SentPayload,
        long ReceivedPayload)
    {
        Exchange = exchange;
        this.Start = Start;
        this.End = End;
        this.OverallStart = OverallStart;
        this.OverallEnd = OverallEnd;
        // Negative lengths become 0, so a -1 from the archive reader counts as no payload.
        this.SentPayload = Math.Max(SentPayload, 0L);
        this.ReceivedPayload = Math.Max(ReceivedPayload, 0L);

        // A default DateTime marks a metric that was never recorded; with either overall bound
        // unset, TotalProcessing stays null.
        if (OverallEnd != default && OverallStart != default)
        {
            // The cast truncates, so an overall window of 12.9 ms stores 12.
            TotalProcessing = (int) (OverallEnd - OverallStart).TotalMilliseconds;
        }

        TsSending = exchange.TsSending;
        TsDone = exchange.TsDone;
    }

    public static ExchangeInfoExtend CreateFrom(ExchangeInfo exchange, IArchiveReader archiveReader)
    {
        return new ExchangeInfoExtend(
            new ExchangeEntry(exchange),
            exchange.Metrics.RequestHeaderSent, 
            exchange.Metrics.ResponseHeaderStart,
            
            exchange.Metrics.RequestHeaderSending,
            exchange.Metrics.ResponseBodyEnd == default ? 
                exchange.Metrics.ResponseHeaderEnd : 
                exchange.Metrics.ResponseBodyEnd,
            
            archiveReader.GetRequestBodyLength(exchange.Id),
            archiveReader.GetResponseBodyLength(exchange.Id)
        ) {
            RequestHeaderLength = exchange.Metrics.RequestHeaderLength,
            ResponseHeaderLength = exchange.Metrics.ResponseHeaderLength
        };
    }
    
    /// <summary>
    /// Computed on each read; for example Start at .100 s and End at .350 s gives 250.
    /// </summary>
    public int Latency => (int) (End - Start).TotalMilliseconds;
    
    public long RequestHeaderLength { get; set; }
    public long ResponseHeaderLength { get; set; }

    public ExchangeEntry Exchange { get; init; }
    public DateTime Start { get; init; }
    public DateTime End { get; init; }
    /// <summary>
    /// OverallStart and OverallEnd have no init accessor, so only the constructor can set them.
    /// </summary>
    public DateTime OverallStart { get; }
    public DateTime OverallEnd { get; }
    public long SentPayload { get; init; }
    public long ReceivedPayload { get; init; }
    public int? TotalProcessing { get; set; }
    public DateTime? TsSending { get; set; }
    public DateTime? TsDone { get; set; }
}
