/*
 * Reports the protocol a TLS connection negotiated when it is SSL 2.0, SSL 3.0, TLS 1.0 or TLS
 * 1.1, with the version label as evidence. Connections without TLS details produce nothing.
 */
using System.Security.Authentication;

namespace Draretix.SecurityAnalysis.Checks.Tls;

/// <summary>
/// Negotiated TLS version below 1.2.
/// </summary>
public sealed class ObsoleteTlsVersionCheck : ISecurityCheck
{
    // SslProtocols.Ssl2 = 12, Ssl3 = 48, Tls = 192 (1.0), Tls11 = 768.
    private const int Ssl2 = 12;
    private const int Ssl3 = 48;
    private const int Tls10 = 192;
    private const int Tls11 = 768;

    public void Inspect(ExchangeView exchange, FindingSink sink)
    {
        var ssl = exchange.Connection?.SslInfo;
        if (ssl is null)
        {
            return;
        }

        // A null label means the protocol is not one of the four listed, and nothing is reported.
        var label = ObsoleteName(ssl.SslProtocol);
        if (label is not null)
        {
            sink.Report(this, FindingEvidence.Connection("TLS version", label));
        }
    }

    /// <summary>
    /// The protocol is compared as a whole number, so only a single flag matches. TLS 1.2, TLS 1.3,
    /// None or any combination of flags falls to null and is not reported.
    /// </summary>
    private static string? ObsoleteName(SslProtocols protocol) => (int)protocol switch
    {
        Ssl2 => "SSL 2.0",
        Ssl3 => "SSL 3.0",
        Tls10 => "TLS 1.0",
        Tls11 => "TLS 1.1",
        _ => null,
    };

    public SecurityCheckDescriptor Descriptor { get; } =
        new("FXZ-TLS-001", "Server negotiated an obsolete TLS version", SecurityCheckCategory.Tls,
            SecuritySeverity.High, SecurityCheckNeeds.Connection)
        {
            Scope = SecurityFindingScope.Connection,
            Description = "The server agreed to TLS 1.1 or older. These versions have known weaknesses, were deprecated " +
                          "by RFC 8996 and are refused by current browsers. This is what the server accepted from Draretix; " +
                          "it says nothing about the original client.",
            Remediation = "Disable SSL 3.0, TLS 1.0 and TLS 1.1 on the server and keep TLS 1.2 and 1.3 only.",
            Cwe = "CWE-326",
            DocumentationUrl = "https://datatracker.ietf.org/doc/html/rfc8996",
        };
}
