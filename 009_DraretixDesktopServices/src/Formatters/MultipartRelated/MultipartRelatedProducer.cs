/*
 * Hooks multipart/related parsing into the extra-formatting pipeline. The abstract base picks
 * request or response headers and body according to Target, finds the Content-Type header, and
 * hands the body to MultipartRelatedParser with the renderable-length limit from settings. The two
 * subclasses only choose the side. Build returns null when the header is missing, does not mention
 * multipart/related, or the body is empty.
 */
using System;
using System.Linq;
using Draretix.Formatters;

namespace Draretix.Desktop.Services.Formatters.MultipartRelated;

public abstract class MultipartRelatedProducer : IExtraFormattingProducer
{
    public const string ResultTitle = "Multipart related";

    public int InsertIndex => 1;

    public abstract FormattingResultTarget Target { get; }

    public FormattingResult? Build(ExchangeInfo exchangeInfo, ProducerContext context)
    {
        bool isRequest = Target == FormattingResultTarget.Request;

        // Only the first header whose name matches "content-type" case-insensitively is used.
        string? contentType = (isRequest ? exchangeInfo.GetRequestHeaders() : exchangeInfo.GetResponseHeaders())
            ?.FirstOrDefault(h => h.Name.Span.Equals("content-type".AsSpan(), StringComparison.OrdinalIgnoreCase))
            ?.Value.ToString();

        // This substring check is only a quick filter; Parse still checks the exact media type and
        // the boundary and may return null.
        if (contentType == null || !contentType.Contains(MultipartRelatedParser.MediaType, StringComparison.OrdinalIgnoreCase))
            return null;

        ReadOnlySpan<byte> body = isRequest ? context.RequestBody.Span : context.ResponseBodyContent;

        if (body.Length == 0)
            return null;

        // The renderable-length setting caps how many decoded bytes of each part become text.
        return MultipartRelatedParser.Parse(body, contentType, isRequest, ResultTitle,
            context.Settings.MaximumRenderableBodyLength);
    }
}

public class MultipartRelatedRequestProducer : MultipartRelatedProducer
{
    public override FormattingResultTarget Target => FormattingResultTarget.Request;
}

public class MultipartRelatedResponseProducer : MultipartRelatedProducer
{
    public override FormattingResultTarget Target => FormattingResultTarget.Response;
}
