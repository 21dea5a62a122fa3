namespace Draretix.Desktop.Services.Security;

public enum SecurityDeepScanStatus
{
    /// <summary>No deep scan started yet.</summary>
    Idle,
    Running,
    Completed,
    Cancelled,
    Failed,
}
