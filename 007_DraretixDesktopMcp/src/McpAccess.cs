using Draretix.Desktop.Mcp.Models;
using Draretix.Desktop.Services;
using Draretix.Desktop.Services.Models;
using ModelContextProtocol;

namespace Draretix.Desktop.Mcp;

public class McpAccess
{
    // Process-start snapshots: environment toggles take effect on restart (and override the UI).
    static readonly bool EnvEnabled = Environment.GetEnvironmentVariable("DRARETIX_MCP") == "1";
    static readonly bool EnvControl = Environment.GetEnvironmentVariable("DRARETIX_MCP_CONTROL") == "1";

    private readonly DraretixSettingManager _settingManager;

    public McpAccess(DraretixSettingManager settingManager)
    {
        _settingManager = settingManager;
    }

    /// <summary>
    /// A settings object with no MCP section reads as a default McpSetting, so every toggle below
    /// falls back to its default instead of throwing.
    /// </summary>
    private McpSetting Current => _settingManager.Current.Mcp ?? new McpSetting();

    /// <summary>
    /// Either source turns access on; the UI setting can never turn off what the environment turned
    /// on.
    /// </summary>
    public bool Enabled => EnvEnabled || Current.Enabled;

    /// <summary>
    /// Control is a sub-tier of access: with access off it is refused even when
    /// DRARETIX_MCP_CONTROL=1.
    /// </summary>
    public bool ControlAllowed => Enabled && (EnvControl || Current.AllowControl);

    /// <summary>The token that must be presented as MCP_TOKEN; null when none is set.</summary>
    public string? Token
    {
        get
        {
            // Blank or whitespace-only tokens count as unset, so Status reports TokenSet false for
            // them.
            if (!string.IsNullOrWhiteSpace(Current.Token))
                return Current.Token;
            return null;
        }
    }

    /// <summary>True when the enabled state comes from the environment (UI toggle can't change it).</summary>
    public bool EnabledByEnvironment => EnvEnabled;

    public bool ControlByEnvironment => EnvControl;

    public McpStatus Status(McpActivity activity) => new()
    {
        Enabled = Enabled,
        ControlAllowed = ControlAllowed,
        TokenSet = Token != null,
        Token = Token,
        EnabledByEnvironment = EnabledByEnvironment,
        ControlByEnvironment = ControlByEnvironment,
        Path = "/mcp",
        Setting = new McpSetting { Enabled = Current.Enabled, AllowControl = Current.AllowControl, Token = Current.Token },
        Activity = activity.Snapshot()
    };

    /// <summary>
    /// Throws McpException so the denial reaches the client as a tool error carrying instructions,
    /// rather than failing silently.
    /// </summary>
    public void RequireControl(string toolName)
    {
        if (ControlAllowed)
            return;
        throw new McpException(ControlDeniedMessage(toolName));
    }

    public static string ControlDeniedMessage(string toolName)
        => $"Tool '{toolName}' modifies the Draretix session and needs the control tier. Ask the user " +
           "to enable 'Allow control tools' in Draretix Desktop > Settings > MCP (or start Draretix.Desktop.Ui with " +
           "DRARETIX_MCP_CONTROL=1).";
}
