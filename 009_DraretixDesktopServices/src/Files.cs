/*
 * Reads a resource embedded under Draretix.Desktop.Services.Resources into a fresh byte array on
 * each property access, and throws FileNotFoundException when the named resource is absent.
 */
namespace Draretix.Desktop.Services;

/// <summary>
/// Resource files embedded from src/Resources.
/// </summary>
internal static partial class Files
{
    internal static byte[] DoYouKnow => ReadResource("DoYouKnow.txt");

    private static byte[] ReadResource(string fileName)
    {
        using var stream = typeof(Files).Assembly.GetManifestResourceStream("Draretix.Desktop.Services.Resources." + fileName)
                           ?? throw new FileNotFoundException("Missing embedded resource", fileName);
        using var memoryStream = new MemoryStream();
        stream.CopyTo(memoryStream);

        return memoryStream.ToArray();
    }
}
