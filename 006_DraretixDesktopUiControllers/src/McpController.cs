/*
 * Serves the api/mcp endpoints that report MCP status and change the MCP setting. An update
 * overwrites the Mcp part of the current settings object and saves it through
 * DraretixSettingManager. It then answers with status read after that save.
 */
using Draretix.Desktop.Mcp;
using Draretix.Desktop.Mcp.Models;
using Draretix.Desktop.Services;
using Draretix.Desktop.Services.Models;
using Microsoft.AspNetCore.Mvc;

namespace Draretix.Desktop.Ui.Controllers;

[Route("api/[controller]")]
[ApiController]
public class McpController : ControllerBase
{
    private readonly McpAccess _access;
    private readonly McpActivity _activity;
    private readonly DraretixSettingManager _settingManager;

    public McpController(McpAccess access, McpActivity activity, DraretixSettingManager settingManager)
    {
        _access = access;
        _activity = activity;
        _settingManager = settingManager;
    }

    [HttpGet("status")]
    public ActionResult<McpStatus> GetStatus()
    {
        return _access.Status(_activity);
    }

    [HttpPost("setting")]
    public ActionResult<McpStatus> UpdateSetting([FromBody] McpSetting setting)
    {
        var current = _settingManager.Current;
        
        // The whole McpSetting is replaced, so the client must send every field. A blank or
        // whitespace token is stored as null, and any other token is trimmed, for example "  abc "
        // becomes "abc".
        current.Mcp = new McpSetting
        {
            Enabled = setting.Enabled,
            AllowControl = setting.AllowControl,
            Token = string.IsNullOrWhiteSpace(setting.Token) ? null : setting.Token.Trim(),
        };
        
        _settingManager.Update(current);
        return _access.Status(_activity);
    }
}
