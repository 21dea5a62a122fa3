/*
 * Where a finding's evidence was taken from; RequestHeader is the zero default.
 */
namespace Draretix.SecurityAnalysis;

public enum EvidenceLocation
{
    RequestHeader,
    ResponseHeader,
    Connection,
    Url,
    ResponseBody
}
