/*
 * Holds the criteria for listing exchanges as a mutable property bag with no logic of its own;
 * every nullable member starts as null and every bool as false until a caller sets it.
 */
using System.Text.Json;

namespace Draretix.Desktop.Mcp.Query;

public sealed class ListExchangeOptions
{
    public System.DateTimeOffset? StartedAfter { get; set; }

    public System.DateTimeOffset? StartedBefore { get; set; }

    public int? LastSeconds { get; set; }

    /// <summary>
    /// Stored as a raw JsonElement, so its shape is not checked when assigned.
    /// </summary>
    public JsonElement? FilterJson { get; set; }

    public int? AfterId { get; set; }

    public bool NewestFirst { get; set; }

    /// <summary>
    /// The only member given a non-default starting value.
    /// </summary>
    public int Limit { get; set; } = 50;

    public string? Host { get; set; }

    public string? Method { get; set; }

    public string? UrlContains { get; set; }

    public string? UrlRegex { get; set; }

    /// <summary>
    /// A list, so several codes can be given at once.
    /// </summary>
    public System.Collections.Generic.List<int>? Status { get; set; }

    public int? StatusClass { get; set; }

    public string? ContentTypeContains { get; set; }

    public string? RequestHeader { get; set; }

    public string? ResponseHeader { get; set; }

    public string? Process { get; set; }

    public string? Tag { get; set; }

    public string? Text { get; set; }

    public bool SearchBodies { get; set; }

    public bool WebSocketOnly { get; set; }

    public int? ConnectionId { get; set; }

    public int? MinDurationMs { get; set; }

    public bool OnlyErrors { get; set; }
}
