namespace Draretix
{
    /// <summary>
    /// Timings of an exchange. A default DateTime means the moment was not recorded.
    /// </summary>
    public class ExchangeMetrics
    {
        public DateTime ReceivedFromProxy { get; set; }

        public DateTime RequestHeaderSending { get; set; }

        public DateTime RequestHeaderSent { get; set; }

        public DateTime RequestBodySent { get; set; }

        public DateTime ResponseHeaderStart { get; set; }

        public DateTime ResponseHeaderEnd { get; set; }

        public DateTime ResponseBodyEnd { get; set; }

        public long RequestHeaderLength { get; set; }

        public long ResponseHeaderLength { get; set; }

        public bool ReusingConnection { get; set; }
    }
}
