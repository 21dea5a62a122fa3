/*
 * Swaps formatter results for a ParsingLimitResult when a body is larger than the configured
 * formatting limit. Apply replaces the first JSON result in the request list using the JSON length
 * setting, and does the same in the response list when response content is held. When no response
 * content is held but a positive response length is known, it inserts a notice based on the
 * renderable-body setting, if the Content-Type looks like JSON or XML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Draretix.Formatters;
using Draretix.Formatters.Producers.Requests;
using Draretix.Formatters.Producers.Responses;

namespace Draretix.Desktop.Services.Formatters;

public class ParsingLimitResult : FormattingResult
{
    public ParsingLimitResult(
        string format,
        string settingName,
        int maxLength,
        long? bodyLength) : base(format)
    {
        // The format string serves as both the base title and Format.
        Format = format;
        SettingName = settingName;
        MaxLength = maxLength;
        BodyLength = bodyLength;
    }

    public string Format { get; }

    public string SettingName { get; }

    public int MaxLength { get; }

    public long? BodyLength { get; }
}

public static class ParsingLimitGuard
{
    public const string JsonFormat = "JSON";
    public const string XmlFormat = "XML";

    public const string JsonSettingName = "Max JSON length";
    public const string XmlSettingName = "Max XML length";
    public const string RenderableSettingName = "Max renderable body";

    public static void Apply(
        List<FormattingResult> requests,
        List<FormattingResult> responses,
        ExchangeInfo exchangeInfo,
        ProducerContext context)
    {
        var settings = context.Settings;

        ReplaceJson(requests, context.RequestBodyLength,
            settings.MaxFormattableJsonLength);

        // Once response content is held, its length decides, and the renderable-body notice below
        // is never added.
        if (context.ResponseBodyContent != null)
        {
            ReplaceJson(responses, context.ResponseBodyContent.Length,
                settings.MaxFormattableJsonLength);
            return;
        }

        // The "is not > 0" pattern returns for a null, zero or negative length.
        if (context.ResponseBodyLength is not > 0)
            return;

        var contentType = exchangeInfo.GetResponseHeaders()?
            .FirstOrDefault(h => h.Name.Span.Equals("content-type".AsSpan(), StringComparison.OrdinalIgnoreCase))
            ?.Value.ToString();

        var format = GetFormat(contentType);

        if (format == null)
            return;

        // Math.Min keeps the index valid: position 1 normally, and 0 when responses is empty.
        // BodyLength is null because the actual size is not shown here.
        responses.Insert(
            Math.Min(1, responses.Count),
            new ParsingLimitResult(format, RenderableSettingName,
                settings.MaximumRenderableBodyLength, null));
    }

    public static void ReplaceJson(List<FormattingResult> results, long bodyLength, int maxLength)
    {
        if (bodyLength <= maxLength)
            return;

        // Only the first JSON result is replaced. If none exists, the list is left unchanged.
        var index = results.FindIndex(r => r is RequestJsonResult or ResponseJsonResult);

        if (index >= 0)
            results[index] = new ParsingLimitResult(JsonFormat, JsonSettingName, maxLength, bodyLength);
    }

    public static string? GetFormat(string? contentType)
    {
        if (contentType == null)
            return null;

        // Only the media type before any ';' is searched, so "text/plain; x=json" is not JSON,
        // while application/problem+json is.
        var mediaType = contentType.Split(';')[0];

        if (mediaType.Contains("json", StringComparison.OrdinalIgnoreCase))
            return JsonFormat;

        if (XmlBodyProducer.IsXmlMediaType(contentType))
            return XmlFormat;

        return null;
    }
}
