/*
 * Whether exchange browsing proceeds from the start or from the end.
 */
namespace Draretix.Desktop.Services.Models;

public enum ExchangeBrowsingStateType
{
    FromStart,
    FromEnd
}
