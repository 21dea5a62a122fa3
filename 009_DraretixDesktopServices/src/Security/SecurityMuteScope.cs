namespace Draretix.Desktop.Services.Security;

/// <summary>
/// Where a mute is kept: in the user's settings (default) or in the capture's archive.
/// </summary>
public enum SecurityMuteScope
{
    Workspace,
    Archive,
}
