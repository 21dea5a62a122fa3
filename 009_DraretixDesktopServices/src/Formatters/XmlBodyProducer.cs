/*
 * Pretty-prints XML request or response bodies for display. Build picks headers and body by the
 * subclass's Target and returns null unless Content-Type mentions xml and the body is not blank.
 * It returns a ParsingLimitResult when the body exceeds the XML length setting, and otherwise
 * calls TryBuild. TryBuild parses with DTDs ignored and no resolver, re-serializes with
 * indentation, and keeps the original text only when it differs.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Draretix.Formatters;

namespace Draretix.Desktop.Services.Formatters;

public class XmlBodyResult : FormattingResult
{
    public XmlBodyResult(string title, string formattedBody, string? rawBody) : base(title)
    {
        FormattedBody = formattedBody;
        RawBody = rawBody;
    }

    public string? RawBody { get; }

    public string FormattedBody { get; }
}

public abstract class XmlBodyProducer : IExtraFormattingProducer
{
    public const string ResultTitle = "XML";

    public abstract FormattingResultTarget Target { get; }

    /// <summary>
    /// Position 1 for any Target other than the enum's default value, and 0 for the default.
    /// </summary>
    public int InsertIndex => Target != default ? 1 : 0;

    public FormattingResult? Build(ExchangeInfo exchangeInfo, ProducerContext context)
    {
        var isRequest = Target == FormattingResultTarget.Request;

        var contentType = (isRequest
                ? exchangeInfo.GetRequestHeaders()
                : exchangeInfo.GetResponseHeaders())?
            .FirstOrDefault(h => h.Name.Span.Equals("content-type".AsSpan(), StringComparison.OrdinalIgnoreCase))
            ?.Value.ToString();

        if (!IsXmlMediaType(contentType))
            return null;

        var body = isRequest ? context.RequestBodyText : context.ResponseBodyText;

        if (string.IsNullOrWhiteSpace(body))
            return null;

        // The request side uses the recorded length, and the response side uses the held content
        // length, or 0 when no content is held.
        var bodyLength = isRequest
            ? context.RequestBodyLength
            : context.ResponseBodyContent?.Length ?? 0;

        var maxXmlLength = context.Settings.MaxFormattableXmlLength;

        // The limit is checked before parsing, so oversized bodies are never loaded into a
        // document.
        if (bodyLength > maxXmlLength)
            return new ParsingLimitResult(ResultTitle, "Max XML length", maxXmlLength, bodyLength);

        return TryBuild(body);
    }

    public static bool IsXmlMediaType(string? contentType)
    {
        if (contentType == null)
            return false;

        // Like GetFormat, only the part before ';' is searched, so application/soap+xml matches.
        return contentType.Split(';')[0].Contains("xml", StringComparison.OrdinalIgnoreCase);
    }

    public static XmlBodyResult? TryBuild(string body)
    {
        try
        {
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Ignore,
                XmlResolver = null,
            };

            using var reader = XmlReader.Create(new StringReader(body), settings);

            var document = XDocument.Load(reader);

            var builder = new StringBuilder();

            // The declaration is written by hand because OmitXmlDeclaration drops it from the
            // writer's output.
            if (document.Declaration != null)
                builder.AppendLine(document.Declaration.ToString());

            var writerSettings = new XmlWriterSettings
            {
                Indent = true,
                OmitXmlDeclaration = true
            };

            // The writer is disposed before the builder is read, so its buffered output is
            // flushed.
            using (var writer = XmlWriter.Create(builder, writerSettings))
            {
                document.Save(writer);
            }

            var formattedBody = builder.ToString();

            // RawBody is null when formatting left the text unchanged, so no duplicate raw view is
            // offered.
            return new XmlBodyResult(ResultTitle, formattedBody, formattedBody == body ? null : body);
        }
        catch (XmlException)
        {
            // Only XmlException is caught, and any other failure propagates to the caller.
            return null;
        }
    }
}
