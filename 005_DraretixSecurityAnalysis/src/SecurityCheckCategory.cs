/*
 * Groups a check belongs to; the stack-trace check uses Leak.
 */
namespace Draretix.SecurityAnalysis;

public enum SecurityCheckCategory
{
    Transport,
    Tls,
    Cookie,
    Secret,
    Jwt,
    Cors,
    Header,
    Leak,
    Cache,
    ThirdParty
}
