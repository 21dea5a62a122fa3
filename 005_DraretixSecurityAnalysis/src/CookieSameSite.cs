/*
 * SameSite modes for a cookie; Unspecified, the first member, is the zero default.
 */
namespace Draretix.SecurityAnalysis;

public enum CookieSameSite
{
    Unspecified,
    None,
    Lax,
    Strict
}
