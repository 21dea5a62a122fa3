/*
 * Holds an on/off switch, a control permission flag and an optional token.
 */
namespace Draretix.Desktop.Services.Models;

public class McpSetting
{
    public bool Enabled { get; set; }

    public bool AllowControl { get; set; }
    
    public string? Token { get; set; }
}
