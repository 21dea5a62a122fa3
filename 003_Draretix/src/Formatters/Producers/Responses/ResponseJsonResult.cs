namespace Draretix.Formatters.Producers.Responses;

/// <summary>
/// A response body shown as formatted JSON.
/// </summary>
public class ResponseJsonResult : FormattingResult
{
    public ResponseJsonResult(string title, string formattedBody) : base(title)
    {
        FormattedBody = formattedBody;
    }

    public string FormattedBody { get; }
}
