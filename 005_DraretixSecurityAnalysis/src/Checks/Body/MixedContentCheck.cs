using Draretix.SecurityAnalysis.Parsing;

namespace Draretix.SecurityAnalysis.Checks.Body;

/// <summary>
/// An HTTPS page that pulls something in over plain HTTP. Browsers block the active
/// part (scripts, frames, forms) and warn on the rest, so the page either breaks for
/// some users or gives a man in the middle a way in anyway.
/// </summary>
public sealed class MixedContentCheck : ISecurityCheck
{
    private const string PlainScheme = "http://";
    public SecurityCheckDescriptor Descriptor { get; } = new(
        "FXZ-TRANSPORT-005",
        "HTTPS page refers to plain HTTP resources",
        SecurityCheckCategory.Transport, SecuritySeverity.Medium,
        SecurityCheckNeeds.ResponseHeaders | SecurityCheckNeeds.ResponseBody)
    {
        Description =
            "The page is served over HTTPS but loads a script, a style sheet, a frame or media " +
            "over plain HTTP, or posts a form to it. Browsers block or silently upgrade most of " +
            "these, so the page breaks for some users; what still goes through can be read and " +
            "changed on the way.",
        Remediation =
            "Refer to every resource over https:// (or with a relative URL). Send " +
            "Content-Security-Policy: upgrade-insecure-requests while the old links are being found.",
        Cwe = "CWE-319",
        DocumentationUrl = "https://developer.mozilla.org/en-US/docs/Web/Security/Mixed_content"
    };

    public void Inspect(ExchangeView exchange, FindingSink sink)
    {
        if (!exchange.Secure || !exchange.IsHtmlDocument)
            return;

        var body = exchange.ResponseBodyText;
        // A case-insensitive substring test over the whole body turns most pages away before any
        // tag is parsed. A page that passes still gives no finding unless an attribute value
        // itself starts with the scheme.
        if (body.IsEmpty || !body.Span.Contains(PlainScheme, StringComparison.OrdinalIgnoreCase))
            return;

        // The list is created only when the first finding is made, and Contains then scans it
        // linearly with a case-insensitive comparer.
        List<string>? reported = null;

        foreach (var tag in new HtmlTagEnumerator(body))
        {
            if (!TryGetReference(tag, out var reference, out var active))
                continue;

            var value = reference.Span.Trim();
            if (!value.StartsWith(PlainScheme, StringComparison.OrdinalIgnoreCase))
                continue;

            var host = HostNames.OfUrl(value);
            // A value with no parsable host is ignored. So are localhost and hosts starting with
            // 127., which point at the viewer's own machine.
            if (host.IsEmpty || host.Equals("localhost", StringComparison.OrdinalIgnoreCase) || host.StartsWith("127.", StringComparison.Ordinal))
                continue;

            // One finding per destination is enough to show the problem.
            var target = host.ToString();
            if (reported != null && reported.Contains(target, StringComparer.OrdinalIgnoreCase))
                continue;

            (reported ??= []).Add(target);
            // The evidence is named after the tag in lower case, for example script. Active
            // references pass null for the severity, while passive ones pass Low.
            sink.Report(this, FindingEvidence.ResponseBody(tag.Name.ToString().ToLowerInvariant(), tag.Raw), target.AsMemory(),
                active ? null : SecuritySeverity.Low);
        }
    }

    /// <summary>
    /// The attribute that actually loads something; anchors are navigation, not content.
    /// <c>active</c> is told apart so passive mixed content can be reported as less urgent.
    /// </summary>
    private static bool TryGetReference(HtmlTag tag, out ReadOnlyMemory<char> reference, out bool active)
    {
        // active starts true for the first group of tags and is cleared before the media tags.
        // Every path assigns reference, because an out parameter must be set on return.
        active = true;

        if (tag.Is("script") || tag.Is("iframe") || tag.Is("embed"))
            return tag.TryGetAttribute("src", out reference);

        if (tag.Is("form"))
            return tag.TryGetAttribute("action", out reference);

        if (tag.Is("object"))
            return tag.TryGetAttribute("data", out reference);

        if (tag.Is("link"))
        {
            // reference is set before the chain because the && may stop before href is read. rel
            // is matched as a substring, so rel="alternate stylesheet" also counts.
            reference = default;
            return tag.TryGetAttribute("rel", out var relation)
                   && relation.Span.Contains("stylesheet", StringComparison.OrdinalIgnoreCase)
                   && tag.TryGetAttribute("href", out reference);
        }

        active = false;
        if (tag.Is("img") || tag.Is("audio") || tag.Is("video") || tag.Is("source"))
            return tag.TryGetAttribute("src", out reference);

        reference = default;
        return false;
    }
}
