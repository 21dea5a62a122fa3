/*
 * Selects whether a formatting result applies to the request or the response.
 */
namespace Draretix.Desktop.Services.Formatters
{
    public enum FormattingResultTarget
    {
        Request,
        Response
    }
}
