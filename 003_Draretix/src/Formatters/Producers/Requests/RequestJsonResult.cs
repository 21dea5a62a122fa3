namespace Draretix.Formatters.Producers.Requests;

/// <summary>
/// A request body shown as formatted JSON.
/// </summary>
public class RequestJsonResult : FormattingResult
{
    public RequestJsonResult(string title, string formattedBody) : base(title)
    {
        FormattedBody = formattedBody;
    }

    public string FormattedBody { get; }
}
