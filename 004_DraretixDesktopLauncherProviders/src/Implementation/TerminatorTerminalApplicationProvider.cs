/*
 * Reuses the base terminal provider, passing it the terminator command and a version pattern.
 */
namespace Draretix.Desktop.Launcher.Providers.Implementation;

public class TerminatorTerminalApplicationProvider
    : LxTerminalApplicationProvider
{
    /// <summary>
    /// The pattern captures three dotted numbers, such as 2.1.3, into the group named version.
    /// </summary>
    public TerminatorTerminalApplicationProvider()
        : base("terminator", "", @"(?<version>\d+\.\d+\.\d+)")
    {
    }
}
