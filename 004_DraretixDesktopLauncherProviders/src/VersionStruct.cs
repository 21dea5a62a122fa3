/*
 * A mutable three-part version; the container's Version starts non-null at 0.0.0.
 */
namespace Draretix.Desktop.Launcher.Providers;

internal class VersionContainer
{
    public VersionStruct Version { get; set; } = new();
}

internal class VersionStruct
{
    public int                              Major     { get; set; }
    public int                              Minor     { get; set; }
    public int                              Build     { get; set; }

    /// <summary>
    /// For example, Major 1, Minor 2, Build 3 gives "1.2.3".
    /// </summary>
    public string GetFlatVersion()
        => $"{Major}.{Minor}.{Build}";
}
