/*
 * Init-only records that describe the MCP endpoint's state. McpStatus bundles the path, settings
 * and flags with an McpActivitySnapshot, which holds per-session McpClientActivity entries.
 * Reference-type members start as empty strings or new objects, so a default instance has no null
 * Path, Setting, Activity or Clients.
 */
using Draretix.Desktop.Services.Models;

namespace Draretix.Desktop.Mcp.Models;

public sealed class McpStatus
{
    public string Path { get; init; } = "";
    public McpSetting Setting { get; init; } = new();
    public bool Enabled { get; init; }
    public bool ControlAllowed { get; init; }
    public bool TokenSet { get; init; }

    /// <summary>
    /// Token is nullable and kept apart from TokenSet, so the two are set on their own and should
    /// each be checked.
    /// </summary>
    public string? Token { get; init; }

    public bool EnabledByEnvironment { get; init; }

    public bool ControlByEnvironment { get; init; }

    public McpActivitySnapshot Activity { get; init; } = new();
}

public sealed class McpActivitySnapshot
{
    public long ToolCalls { get; init; }
    public long DeniedCalls { get; init; }
    public string? LastToolName { get; init; }
    public DateTimeOffset? LastCallAt { get; init; }
    /// <summary>
    /// ConnectedClients is a stored count, not computed from Clients, so the two are set
    /// independently.
    /// </summary>
    public int ConnectedClients { get; init; }
    public List<McpClientActivity> Clients { get; init; } = new();
}

public sealed class McpClientActivity
{
    public string SessionId { get; init; } = "";
    public bool Stateless { get; init; }
    public bool Connected { get; init; }
    public string? ClientName { get; init; }
    public string? ClientVersion { get; init; }
    public DateTimeOffset FirstSeenAt { get; init; }
    public DateTimeOffset LastSeenAt { get; init; }
    public int ToolCalls { get; init; }
    public int DeniedCalls { get; init; }
    public string? LastToolName { get; init; }
}
