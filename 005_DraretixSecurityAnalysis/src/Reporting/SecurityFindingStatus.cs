/*
 * A finding's status as string constants, so they can be used in switch cases.
 */
namespace Draretix.SecurityAnalysis.Reporting;

public static class SecurityFindingStatus
{
    public const string New = "new";
    public const string Worsened = "worsened";
    public const string Unchanged = "unchanged";
    public const string Fixed = "fixed";
}
