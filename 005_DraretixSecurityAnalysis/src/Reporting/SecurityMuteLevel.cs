/*
 * Mute levels as string constants: user and archive.
 */
namespace Draretix.SecurityAnalysis.Reporting;

public static class SecurityMuteLevel
{
    public const string User = "user";
    public const string Archive = "archive";
}
