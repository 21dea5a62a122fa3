namespace Draretix.Desktop.Mcp.Dispatch
{
}
