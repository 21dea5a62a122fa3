/*
 * Builds an inventory of external hosts by recording and reporting the first exchange in a session
 * where a page of another site calls a host. Observe finds the calling page from the Origin
 * header, falling back to the Referer, through Initiator and TryGetHost. It records the host
 * against that exchange id in FirstExchange, keyed without regard to case. Hosts that are local,
 * IP addresses, in the declared scope, or called from their own site are not recorded, so they are
 * judged afresh on each exchange.
 */
using Draretix.SecurityAnalysis.Parsing;

namespace Draretix.SecurityAnalysis.Checks.Session;

/// <summary>
/// A site of the capture loads something from a host of another one. Each first occurrence, once.
/// </summary>
/// <remarks>
/// This is the inventory of external hosts. It only writes down who a page calls, and alerts the first
/// time each host appears, so a product with hundreds of hosts does not produce hundreds of findings.
/// Which hosts are expected is the reviewer's decision.
/// </remarks>
public sealed class ThirdPartyHostCheck : SessionSecurityCheck<ThirdPartyHostCheck.State>
{
    public sealed class State
    {
        public Dictionary<string, int> FirstExchange { get; } = new(StringComparer.OrdinalIgnoreCase);
    }

    public override SecurityCheckDescriptor Descriptor { get; } = new(
        "FXZ-THIRDPARTY-001",
        "Third-party host contacted",
        SecurityCheckCategory.ThirdParty,
        SecuritySeverity.Info,
        SecurityCheckNeeds.RequestHeaders | SecurityCheckNeeds.Session)
    {
        Description =
            "A page of one site made the browser call a host of another site. Each such host sees the " +
            "visitor's address and the page they are on, and a script served from it runs with the rights " +
            "of the page. This is an inventory, not a defect: review that each host is expected.",
        Remediation =
            "Remove the third parties you do not need, load the scripts you keep with Subresource " +
            "Integrity, and restrict the others with a Content-Security-Policy.",
        DocumentationUrl = "https://developer.mozilla.org/en-US/docs/Web/Security/Subresource_Integrity"
    };

    protected override void Observe(ExchangeView exchange, State state, FindingSink sink)
    {
        var host = exchange.Host;

        if (string.IsNullOrEmpty(host))
            return;

        // A known host is reported again only when the exchange that first recorded it is seen
        // again; every other exchange to it is silent.
        if (state.FirstExchange.TryGetValue(host, out var first))
        {
            if (first == exchange.Exchange.Id)
            {
                Report(exchange, sink, Initiator(exchange, out var header), header);
            }

            return;
        }

        if (exchange.IsLocalOrIpHost)
            return;

        // Within the declared scope (the analysed application's own hosts) the host is not a third party.
        if (exchange.HasDeclaredScope && exchange.IsInScope(host))
            return;

        var by = Initiator(exchange, out var byHeader);

        if (by.IsEmpty || HostNames.SameSite(by.Span, host.AsSpan()))
            return;

        state.FirstExchange[host] = exchange.Exchange.Id;

        Report(exchange, sink, by, byHeader);
    }

    private void Report(ExchangeView exchange, FindingSink sink, ReadOnlyMemory<char> initiator,
        string header)
    {
        // Without an initiator, the evidence names the Referer header with no value and no note.
        var evidence = initiator.IsEmpty
            ? FindingEvidence.RequestHeader("referer", default, EvidenceRedaction.None)
            : FindingEvidence.RequestHeader(header, initiator, EvidenceRedaction.None)
                .WithNote($"called by a page of {initiator}");

        sink.Report(this, evidence);
    }

    /// <summary>
    /// The out header tells the caller which header supplied the site, Origin or Referer, so the
    /// evidence cites the right one. When neither yields a host, it is left as "referer" and the
    /// result is empty.
    /// </summary>
    private static ReadOnlyMemory<char> Initiator(ExchangeView exchange, out string header)
    {
        header = "origin";

        if (TryGetHost(exchange, header, out var site)) 
            return site;
        
        header = "referer";

        if (!TryGetHost(exchange, header, out site))
            return default;

        return site;
    }

    private static bool TryGetHost(ExchangeView exchange, string header, out ReadOnlyMemory<char> host)
    {
        host = default;

        if (!exchange.TryGetRequestHeader(header, out var value))
            return false;

        var span = value.Span;
        var site = HostNames.OfUrl(span);

        // Requiring "://" rejects values that are not absolute URLs, such as an Origin of "null".
        if (site.IsEmpty || !span.Contains("://", StringComparison.Ordinal))
            return false;

        // A memory slice that matches the span: the initiator evidence then carries the header value itself.
        
        var offset = span.IndexOf(site, StringComparison.Ordinal);

        if (offset < 0)
            return false;

        host = value.Slice(offset, site.Length);

        return true;
    }
}
