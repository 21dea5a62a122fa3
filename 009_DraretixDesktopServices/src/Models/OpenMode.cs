/*
 * Whether opening content asks first, appends to existing content, or replaces it.
 */
namespace Draretix.Desktop.Services.Models
{
    public enum OpenMode
    {
        Ask,
        AppendToExisting,
        ReplaceExisting
    }
}
