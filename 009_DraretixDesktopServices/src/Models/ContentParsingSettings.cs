namespace Draretix.Desktop.Services.Models;

/// <summary>
/// All three limits are in bytes; 1_048_576 is one MiB, so 8 * 1_048_576 = 8,388,608 bytes.
/// </summary>
public class ContentParsingSettings
{
    /// <summary>
    /// Largest body size (bytes) the JSON formatter will attempt to format
    /// inline.
    /// </summary>
    public int MaxFormattableJsonLength { get; set; } = 8 * 1_048_576; // 8 MB

    /// <summary>
    /// Largest body size (bytes) the XML formatter will attempt to format
    /// inline.
    /// </summary>
    public int MaxFormattableXmlLength { get; set; } = 4 * 1_048_576; // 4 MB

    /// <summary>
    /// Largest body size (bytes) the standard display pipeline will consider
    /// rendering.
    /// </summary>
    public int MaximumRenderableBodyLength { get; set; } = 8 * 1_048_576; // 8 MB
}
