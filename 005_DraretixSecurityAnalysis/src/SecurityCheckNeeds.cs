/*
 * Bit flags for the data a check needs; AnyBody combines both body flags.
 */
namespace Draretix.SecurityAnalysis;

[Flags]
public enum SecurityCheckNeeds
{
    None = 0,
    RequestHeaders = 1 << 0,
    ResponseHeaders = 1 << 1,
    Connection = 1 << 2,
    RequestBody = 1 << 3,
    ResponseBody = 1 << 4,
    Session = 1 << 5,
    AnyBody = RequestBody | ResponseBody
}
