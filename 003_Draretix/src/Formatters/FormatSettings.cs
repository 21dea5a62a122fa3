namespace Draretix.Formatters;

/// <summary>
/// Size limits of the formatters.
/// </summary>
public class FormatSettings
{
    public int MaxFormattableJsonLength { get; set; } = 4 * 1024 * 1024;

    public int MaxFormattableXmlLength { get; set; } = 4 * 1024 * 1024;

    public int MaximumRenderableBodyLength { get; set; } = 1024 * 1024;
}
