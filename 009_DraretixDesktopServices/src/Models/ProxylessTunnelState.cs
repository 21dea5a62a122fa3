/*
 * Immutable tunnel status: whether it is supported and active, with optional error text and an
 * optional unsupported reason that defaults to null.
 */
namespace Draretix.Desktop.Services.Models;

public class ProxylessTunnelState
{
    public ProxylessTunnelState(bool supported, bool active, string? error, string? unsupportedReason = null)
    {
        Supported = supported;
        Active = active;
        Error = error;
        UnsupportedReason = unsupportedReason;
    }

    public bool Supported { get; }
    public bool Active { get; }
    public string? Error { get; }
    public string? UnsupportedReason { get; }
}
