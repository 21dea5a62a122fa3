/*
 * Applies the XML body formatting to responses.
 */
using Draretix.Formatters;

namespace Draretix.Desktop.Services.Formatters;

public class XmlBodyResponseProducer : XmlBodyProducer
{
    public override FormattingResultTarget Target => FormattingResultTarget.Response;
}
