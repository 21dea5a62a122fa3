/*
 * Where filters are kept: on the computer or in the session; values start at 1.
 */
namespace Draretix.Desktop.Services.Filters;

public enum StoreLocation
{
    Computer = 1,
    OnSession = 2,
}
