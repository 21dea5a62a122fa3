/*
 * Init-only data shapes for inspected HTTP traffic: per-exchange phase timings, per-connection
 * network and TLS details, paged body slices, formatted views and help search results. All timings
 * and most connection fields are nullable, so an unknown value can stay null rather than zero.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Draretix.Desktop.Mcp.Models;

public sealed class Timings
{
    public DateTime? StartedAt { get; init; }

    /// <summary>
    /// Each phase is a whole number of milliseconds; null leaves a phase without a value, which is
    /// distinct from a measured 0.
    /// </summary>
    public int? QueuedMs { get; init; }
    public int? DnsMs { get; init; }
    public int? TcpHandshakeMs { get; init; }
    public int? TlsHandshakeMs { get; init; }
    public int? SendingHeaderMs { get; init; }
    public int? SendingBodyMs { get; init; }
    public int? WaitingMs { get; init; }
    public int? ReceivingHeaderMs { get; init; }
    public int? ReceivingBodyMs { get; init; }
    public int? TotalMs { get; init; }
    public bool ConnectionReused { get; init; }
}

public sealed class ConnectionSummary
{
    public int Id { get; init; }
    public string Authority { get; init; }
    public string? RemoteAddress { get; init; }
    public int? RemotePort { get; init; }
    public string? LocalAddress { get; init; }
    public int? LocalPort { get; init; }
    public string? HttpVersion { get; init; }
    public string? TlsProtocol { get; init; }
    public string? CipherSuite { get; init; }
    public string? Alpn { get; init; }
    public string? ServerCertificateSubject { get; init; }
    public string? ServerCertificateIssuer { get; init; }
    public DateTime? ServerCertificateNotAfter { get; init; }
    public int? DnsMs { get; init; }
    public int? TcpHandshakeMs { get; init; }
    public int? TlsHandshakeMs { get; init; }
    public int RequestCount { get; init; }
    public bool RawPacketCaptureAvailable { get; init; }
}

public sealed class BodySlice
{
    public int ExchangeId { get; init; }
    public string Direction { get; init; } = "";
    public string? ContentType { get; init; }
    public long TotalLength { get; init; }
    /// <summary>
    /// Offset is where this slice starts within a body of TotalLength bytes. Offset is a long while
    /// ReturnedLength is an int, so a single slice is bounded by int range while the whole body
    /// need not be. NextOffset is nullable, so a slice can carry no continuation point.
    /// </summary>
    public long Offset { get; init; }
    public int ReturnedLength { get; init; }
    public bool Truncated { get; init; }
    public long? NextOffset { get; init; }
    public string? Text { get; init; }
    /// <summary>
    /// Encoding defaults to "utf8" when not set; the content itself may be in Text or Base64, and
    /// both are nullable.
    /// </summary>
    public string Encoding { get; init; } = "utf8";
    public string? Base64 { get; init; }
    public string? Hint { get; init; }
}

public sealed class FormattedView
{
    public int ExchangeId { get; init; }
    /// <summary>
    /// Entries are typed as object, so each list can mix item shapes, and System.Text.Json writes
    /// each entry by its runtime type.
    /// </summary>
    public List<object> Request { get; init; } = new();
    public List<object> Response { get; init; } = new();
    public string? Hint { get; init; }
}

public sealed class HelpAnswer
{
    public List<HelpHit> Hits { get; init; } = new();
    public string? Hint { get; init; }
}

public sealed class HelpHit
{
    public string Source { get; init; } = "";
    public string Title { get; init; } = "";
    public string Content { get; init; } = "";
}
