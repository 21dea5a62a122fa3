/*
 * Reports every distinct foreign host from which an HTML page loads a script without an integrity
 * attribute. A script tag with a src is kept only if the value is absolute or protocol-relative
 * and has a host that HostNames.SameSite does not match with the exchange host. Repeated hosts are
 * dropped case-insensitively.
 */
using Draretix.SecurityAnalysis.Parsing;

namespace Draretix.SecurityAnalysis.Checks.Body;

/// <summary>
/// A script loaded from another site, without integrity, runs with the rights of the
/// page. A compromised CDN or a changed file is then a compromise of the whole site.
/// </summary>
public sealed class ScriptWithoutIntegrityCheck : ISecurityCheck
{
    public SecurityCheckDescriptor Descriptor { get; } = new(
        "FXZ-THIRDPARTY-002",
        "Third-party script loaded without integrity",
        SecurityCheckCategory.ThirdParty, SecuritySeverity.Low,
        SecurityCheckNeeds.ResponseHeaders | SecurityCheckNeeds.ResponseBody)
    {
        Description =
            "The page runs a script served by another site and does not pin its content. If " +
            "that site or its CDN is compromised, or simply changes the file, the new code " +
            "runs on your page with the rights of your users.",
        Remediation =
            "Add integrity=\"sha384-…\" and crossorigin=\"anonymous\" to the script tag, for " +
            "a file whose content is versioned. For a script that changes by design " +
            "(analytics, tag managers), host a reviewed copy or restrict what it can do with " +
            "a Content-Security-Policy.",
        Cwe = "CWE-353",
        DocumentationUrl = "https://developer.mozilla.org/en-US/docs/Web/Security/Subresource_Integrity"
    };

    public void Inspect(ExchangeView exchange, FindingSink sink)
    {
        if (!exchange.IsHtmlDocument)
            return;

        var body = exchange.ResponseBodyText;
        if (body.IsEmpty)
            return;

        List<string>? seen = null;

        foreach (var tag in new HtmlTagEnumerator(body))
        {
            if (!tag.Is("script") || !tag.TryGetAttribute("src", out var source))
                continue;

            // Only the presence of the attribute is checked, not its value.
            if(tag.HasAttribute("integrity"))
                continue;

            var value = source.Span.Trim();
            // An absolute URL contains :// and a protocol-relative one starts with //. A relative
            // path such as /js/app.js points at the page's own server and is skipped.
            var isExternalSource = value.StartsWith("//", StringComparison.Ordinal) ||
                                   value.Contains("://", StringComparison.Ordinal);
            
            if(!isExternalSource)
                continue;

            // The two leading slashes are cut, so that a protocol-relative value such as
            // //host/lib.js is parsed like a URL with a scheme.
            var host = HostNames.OfUrl(value.StartsWith("//", StringComparison.Ordinal) ? value[2..] : value);
            if (host.IsEmpty || HostNames.SameSite(host, exchange.Host))
                continue;

            var item = host.ToString();
            // Only the first script from each host is reported, with that host as the subject of
            // the finding.
            if (seen != null && seen.Contains(item, StringComparer.OrdinalIgnoreCase))
                continue;

            (seen ??= []).Add(item);
            sink.Report(this, FindingEvidence.ResponseBody("script", tag.Raw), item.AsMemory());
        }
    }
}
