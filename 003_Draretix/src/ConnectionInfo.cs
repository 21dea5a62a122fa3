namespace Draretix
{
    /// <summary>
    /// One upstream connection. A default DateTime means the moment was not recorded.
    /// </summary>
    public class ConnectionInfo
    {
        public int Id { get; set; }

        public Authority Authority { get; set; } = new();

        public string? RemoteAddress { get; set; }

        public int? RemotePort { get; set; }

        public string? LocalAddress { get; set; }

        public int? LocalPort { get; set; }

        public string HttpVersion { get; set; } = "HTTP/1.1";

        public SslInfo? SslInfo { get; set; }

        public DateTime DnsSolveStart { get; set; }

        public DateTime DnsSolveEnd { get; set; }

        public DateTime TcpConnectionOpening { get; set; }

        public DateTime TcpConnectionOpened { get; set; }

        public DateTime SslNegotiationStart { get; set; }

        public DateTime SslNegotiationEnd { get; set; }
    }
}
