/*
 * Reports POST, PUT and PATCH requests whose Secure flag is false and whose host is not loopback,
 * when the Content-Type is a form, JSON or XML type. Parameters are removed from the content type
 * before it is classified, but the evidence keeps the whole header value. The request body itself
 * is never read.
 */
using Draretix.SecurityAnalysis.Parsing;

namespace Draretix.SecurityAnalysis.Checks.Transport;

/// <summary>
/// A form or API payload sent over plain HTTP.
/// </summary>
public sealed class DataPostedOverPlainHttpCheck : ISecurityCheck
{
    public void Inspect(ExchangeView exchange, FindingSink sink)
    {
        if (exchange.Secure || exchange.IsLoopbackHost)
        {
            return;
        }

        if (!exchange.IsMethod("POST") && !exchange.IsMethod("PUT") && !exchange.IsMethod("PATCH"))
        {
            return;
        }

        // A request without a Content-Type header is never reported.
        if (!exchange.TryGetRequestHeader("content-type", out var contentType))
        {
            return;
        }

        var mediaType = MediaTypes.WithoutParameters(contentType.Span);
        var isPayload = MediaTypes.IsForm(mediaType) || MediaTypes.IsJson(mediaType) || MediaTypes.IsXml(mediaType);
        if (!isPayload)
        {
            return;
        }

        sink.Report(this, FindingEvidence.RequestHeader("content-type", contentType, EvidenceRedaction.None));
    }

    public SecurityCheckDescriptor Descriptor { get; } =
        new("FXZ-TRANSPORT-004", "Form or API data posted over plain HTTP", SecurityCheckCategory.Transport,
            SecuritySeverity.Medium, SecurityCheckNeeds.RequestHeaders)
        {
            Description = "The request body (a form, JSON or XML) travels without encryption: anyone on the network " +
                          "path can read it or change it before it reaches the server.",
            Remediation = "Post to an HTTPS endpoint, and redirect or refuse the HTTP one.",
            Cwe = "CWE-319",
        };
}
