using System.Text.Json;

namespace Draretix.Interop.Tun2socks.Cli;

/// <summary>
/// Tunnel settings that the host sends to the sidecar as the first line of the control pipe.
/// </summary>
public sealed class TunnelConfig
{
    public string[] BypassV4 { get; set; } = [];

    public string[] BypassV6 { get; set; } = [];

    public string[] ProcessAllowlist { get; set; } = [];

    public string? UnsniffedPolicy { get; set; }

    public bool BlockQuic { get; set; }

    public bool HijackAllDnsPorts { get; set; }

    /// <summary>One line of JSON (JSON escapes line breaks inside strings).</summary>
    public string Serialize() => JsonSerializer.Serialize(this);

    /// <summary>A missing or blank line gives the defaults.</summary>
    public static TunnelConfig Parse(string? line)
    {
        if (string.IsNullOrWhiteSpace(line))
            return new TunnelConfig();

        return JsonSerializer.Deserialize<TunnelConfig>(line) ?? new TunnelConfig();
    }
}
