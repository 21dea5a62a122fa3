/*
 * A security gate's result as strings: passed or failed.
 */
namespace Draretix.SecurityAnalysis.Reporting;

public static class SecurityGate
{
    public const string Passed = "passed";
    public const string Failed = "failed";
}
