/*
 * Holds a decoded bearer token for display: the raw token, indented header and payload JSON, the
 * undecoded signature, selected claims as strings, and expiry status. Only RawToken is set at
 * construction, and the rest stay null when the token cannot supply them.
 */
using Draretix.Formatters;

namespace Draretix.Desktop.Services.Formatters;

public class JwtDecodeResult : FormattingResult
{
    public JwtDecodeResult(string title, string rawToken) : base(title)
    {
        RawToken = rawToken;
    }

    public string RawToken { get; }

    public string? Header { get; set; }

    public string? Payload { get; set; }

    public string? Signature { get; set; }

    public string? Algorithm { get; set; }

    public string? Issuer { get; set; }

    public string? Subject { get; set; }

    public string? Audience { get; set; }

    public string? Expiration { get; set; }

    public string? NotBefore { get; set; }

    public string? IssuedAt { get; set; }

    public string? JwtId { get; set; }

    public bool? Expired { get; set; }

    public long? ExpiresInSeconds { get; set; }
}
