namespace Draretix.Desktop.Services.Models
{
    /// <summary>
    /// The state snapshot an automation request may return.
    /// </summary>
    public class SnapshotResult
    {
    }
}
