/*
 * Configures konsole through the Lx terminal base: no extra arguments, and a three-part version
 * regex.
 */
namespace Draretix.Desktop.Launcher.Providers.Implementation;

public class KonsoleTerminalApplicationProvider : LxTerminalApplicationProvider
{
    public KonsoleTerminalApplicationProvider() : base(
        "konsole",
        "",
        @"(?<version>\d+\.\d+\.\d+)") { }
}
