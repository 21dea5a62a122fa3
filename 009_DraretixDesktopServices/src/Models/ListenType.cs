/*
 * Whether listening binds a chosen address or all interfaces; values start at 1.
 */
namespace Draretix.Desktop.Services.Models
{
    public enum ListenType
    {
        SelectiveAddress = 1,

        AllInterfaces = 2,
    }
}
