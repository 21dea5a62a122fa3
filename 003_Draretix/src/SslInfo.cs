using System.Net.Security;
using System.Security.Authentication;

namespace Draretix
{
    /// <summary>
    /// TLS details of a connection.
    /// </summary>
    public class SslInfo
    {
        public SslProtocols SslProtocol { get; set; }

        /// <summary>TLS_NULL_WITH_NULL_NULL (0) when unknown.</summary>
        public TlsCipherSuite NegotiatedCipherSuite { get; set; }

        public string? NegotiatedApplicationProtocol { get; set; }

        public string? RemoteCertificateSubject { get; set; }

        public string? RemoteCertificateIssuer { get; set; }

        /// <summary>Null when the remote certificate is unknown.</summary>
        public DateTime? RemoteCertificateNotAfter { get; set; }
    }
}
