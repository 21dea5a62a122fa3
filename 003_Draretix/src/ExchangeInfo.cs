using Draretix.Utils.ProcessTracking;
using MessagePack;

namespace Draretix
{
    /// <summary>
    /// One captured HTTP exchange: request, response (null while none came), timings and the
    /// connection it went through (ConnectionId 0 = none).
    /// </summary>
    public class ExchangeInfo
    {
        public int Id { get; set; }

        public int ConnectionId { get; set; }

        public RequestHeaderInfo RequestHeader { get; set; } = new();

        public ResponseHeaderInfo? ResponseHeader { get; set; }

        public List<HeaderFieldInfo>? RequestTrailers { get; set; }

        public List<HeaderFieldInfo>? ResponseTrailers { get; set; }

        /// <summary>Host name of the exchange (from the connection, the CONNECT line or the Host header).</summary>
        public string KnownAuthority { get; set; } = string.Empty;

        public int KnownPort { get; set; }

        public bool Secure { get; set; }

        /// <summary>True while the response is not complete.</summary>
        public bool Pending { get; set; }

        public string? FullUrl { get; set; }

        public string HttpVersion { get; set; } = "HTTP/1.1";

        public string? Comment { get; set; }

        /// <summary>Bytes received from the server (response header and body).</summary>
        public long Received { get; set; }

        /// <summary>Bytes sent to the server (request header and body).</summary>
        public long Sent { get; set; }

        public HashSet<Tag> Tags { get; set; } = new();

        public List<ClientError> ClientErrors { get; set; } = new();

        public Agent? Agent { get; set; }

        /// <summary>The local process that sent the request, when known.</summary>
        public ProcessInfo? ProcessInfo { get; set; }

        public ExchangeMetrics Metrics { get; set; } = new();

        public bool IsWebSocket { get; set; }

        public List<WsMessage>? WebSocketMessages { get; set; }

        [IgnoreMember]
        public string Method => RequestHeader?.Method.ToString() ?? string.Empty;

        [IgnoreMember]
        public string Path => RequestHeader?.Path.ToString() ?? string.Empty;

        /// <summary>0 while no response came.</summary>
        [IgnoreMember]
        public int StatusCode => ResponseHeader?.StatusCode ?? 0;

        /// <summary>Value of the response's Content-Type header; null when absent.</summary>
        [IgnoreMember]
        public string? ContentType => FindHeader(ResponseHeader?.Headers, "content-type");

        public IEnumerable<HeaderFieldInfo>? GetRequestHeaders()
        {
            return RequestHeader?.Headers;
        }

        public IEnumerable<HeaderFieldInfo>? GetResponseHeaders()
        {
            return ResponseHeader?.Headers;
        }

        internal static string? FindHeader(IEnumerable<HeaderFieldInfo>? headers, string name)
        {
            if (headers == null)
                return null;

            foreach (var header in headers)
            {
                if (header.Name.Span.Equals(name, StringComparison.OrdinalIgnoreCase))
                    return header.Value.ToString();
            }

            return null;
        }

        public override string ToString()
        {
            return $"{Id} {Method} {FullUrl} {StatusCode}";
        }
    }
}
