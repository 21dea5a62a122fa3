/*
 * Defines the option bag that the list, summary and wait tools share: request-level filters,
 * exchange-level filters, a raw JSON filter, a start-time window and paging. Every filter is
 * optional. Nullable properties default to null and booleans to false, so a fresh instance sets
 * nothing except the page size.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using Draretix.Desktop.Mcp.Models;
using Draretix.Formatters;
using Draretix.Rules.Filters;
using Draretix.Rules.Filters.HighLevelFilters;
using Draretix.Rules.Filters.RequestFilters;
using Draretix.Rules.Filters.ResponseFilters;
using Draretix.Utils;

namespace Draretix.Desktop.Mcp.Query;

/// <summary>Parameters of the <c>list_exchanges</c> / <c>summarize_exchanges</c> / <c>wait_for_exchange</c> tools.</summary>
public sealed class ListExchangeOptions
{
    // Request-level filters.

    public string? Host { get; set; }

    public string? Method { get; set; }

    public string? UrlContains { get; set; }

    public string? UrlRegex { get; set; }

    /// <summary>
    /// A list, so several exact status codes can be given at once, alongside the coarser
    /// StatusClass.
    /// </summary>
    public List<int>? Status { get; set; }

    /// <summary>2 = 2xx, 3 = 3xx, 4 = 4xx, 5 = 5xx.</summary>
    public int? StatusClass { get; set; }

    public string? ContentTypeContains { get; set; }

    public string? RequestHeader { get; set; }

    public string? ResponseHeader { get; set; }

    /// <summary>Process name filter.</summary>
    public string? Process { get; set; }

    public string? Tag { get; set; }

    /// <summary>Substring matched against URL, headers, and bodies when <see cref="SearchBodies"/> is on.</summary>
    public string? Text { get; set; }

    public bool SearchBodies { get; set; }

    public bool WebSocketOnly { get; set; }

    // Exchange-level filters.

    public int? ConnectionId { get; set; }

    public int? MinDurationMs { get; set; }

    public bool OnlyErrors { get; set; }

    /// <summary>Raw filter as a JSON object.</summary>
    public JsonElement? FilterJson { get; set; }

    public DateTimeOffset? StartedAfter { get; set; }

    public DateTimeOffset? StartedBefore { get; set; }

    public int? LastSeconds { get; set; }

    // Pagination.

    public int? AfterId { get; set; }

    /// <summary>
    /// Page size defaults to 50. AfterId is an exchange id marking where a page starts, the same
    /// value ExchangePage.NextAfterId hands back.
    /// </summary>
    public int Limit { get; set; } = 50;

    public bool NewestFirst { get; set; }
}
