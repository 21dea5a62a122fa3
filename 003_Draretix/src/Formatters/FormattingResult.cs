namespace Draretix.Formatters;

/// <summary>
/// One formatted view of an exchange's request or response, shown under its title.
/// </summary>
public class FormattingResult
{
    public FormattingResult(string title)
    {
        Title = title;
    }

    public string Title { get; }

    /// <summary>
    /// The result type's name, which tells the consumer how to render it.
    /// </summary>
    public string Type => GetType().Name;
}
