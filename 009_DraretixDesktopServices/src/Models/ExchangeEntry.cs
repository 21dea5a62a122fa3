/*
 * Builds a flattened, mostly read-only copy of an ExchangeInfo. The constructor copies the scalar
 * fields and keeps the source object in Original, which JSON serialization and TypeScript
 * generation both skip. It takes the process name from the process path and turns the timing
 * metrics into a latency and two timestamps. Pinned, TsSending, TsDone and DeadTunnel can still be
 * changed after construction.
 */
using System;
using Draretix.Desktop.Services._Utils;
using Reinforced.Typings.Attributes;

namespace Draretix.Desktop.Services.Models
{
    public class ExchangeEntry : IExchangeLine
    {
        public ExchangeEntry(ExchangeInfo exchangeInfo)
        {
            Id = exchangeInfo.Id;
            ConnectionId = exchangeInfo.ConnectionId;
            Method = exchangeInfo.Method;
            Path = exchangeInfo.Path;
            KnownAuthority = exchangeInfo.KnownAuthority;
            KnownPort = exchangeInfo.KnownPort;
            Secure = exchangeInfo.Secure;
            StatusCode = exchangeInfo.StatusCode;
            Comment = exchangeInfo.Comment;
            Pending = exchangeInfo.Pending;
            ContentType = exchangeInfo.ContentType;
            Received = exchangeInfo.Received;
            Sent = exchangeInfo.Sent;
            Original = exchangeInfo;
            // ProcessName stays null when ProcessInfo is missing or has no path.
            ProcessName = exchangeInfo.ProcessInfo?.ProcessPath != null
                ? ProcessNameHelper.GetProcessName(exchangeInfo.ProcessInfo.ProcessPath!) : null;


            if (exchangeInfo.Metrics != null) {
                var requestBodySent = exchangeInfo.Metrics.RequestBodySent;
                var responseHeaderStart = exchangeInfo.Metrics.ResponseHeaderStart;

                // A default DateTime means the timestamp was never recorded, so latency is
                // computed only when both are set. For example, body sent at 10:00:00.200 and
                // headers at 10:00:00.450 give 250. The int cast drops the fraction, so 250.7
                // becomes 250.
                if (requestBodySent != default && responseHeaderStart != default) {
                    Latency = ((int)(responseHeaderStart - requestBodySent).TotalMilliseconds);
                }

                // An unrecorded (default) timestamp becomes null here rather than
                // DateTime.MinValue.
                TsSending = exchangeInfo.Metrics.ReceivedFromProxy == default
                    ? null
                    : exchangeInfo.Metrics.ReceivedFromProxy;

                TsDone = exchangeInfo.Metrics.RequestBodySent == default
                    ? null
                    : exchangeInfo.Metrics.RequestBodySent;
            }
        }

        /// <summary>
        /// Kept for server-side use only, since the attributes leave it out of JSON output and the
        /// generated TypeScript types.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        [TsIgnore]
        public ExchangeInfo Original { get; }

        public int Id { get; }
        
        public int ConnectionId { get; }
        
        public string Method { get; }
        
        public string Path { get; }
        
        public string KnownAuthority { get; }
        
        public int KnownPort { get; }
        
        public bool Secure { get; }

        public int StatusCode { get; }

        public string Comment { get; }
        
        public bool Pending { get; }
        
        public string ContentType { get; }

        public long Received { get; }

        public long Sent { get; }

        public int? Latency { get; }

        public bool Pinned { get; set; }
        
        public string? ProcessName { get; }

        public DateTime? TsSending { get; set; }

        public DateTime? TsDone { get; set; }

        public bool DeadTunnel { get; set; }
    }
}
