/*
 * Column choices a context menu action can refer to, plus General.
 */
namespace Draretix.Desktop.Services
{
    public enum ContextMenuColumn
    {
        General,
        Host,
        Method,
        Path,
        Comment,
        ContentType, 
        Status,
        Received,
        Sent,
    }
}
