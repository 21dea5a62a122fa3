namespace Draretix.Desktop.Services.Models
{
    /// <summary>
    /// Versions of the core, the engine and the desktop application.
    /// </summary>
    public record AppVersion(string Draretix, string Engine, string DraretixDesktop);
}
