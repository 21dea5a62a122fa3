/*
 * Applies the XML body formatting to requests.
 */
using Draretix.Formatters;

namespace Draretix.Desktop.Services.Formatters;

public class XmlBodyRequestProducer : XmlBodyProducer
{
    public override FormattingResultTarget Target => FormattingResultTarget.Request;
}
