/*
 * Configures gnome-terminal through the Lx terminal base: bash --login after --, and a three-part
 * version regex.
 */
namespace Draretix.Desktop.Launcher.Providers.Implementation;

public class GnomeTerminalApplicationProvider : LxTerminalApplicationProvider
{
    public GnomeTerminalApplicationProvider() : base(
        "gnome-terminal",
        "-- \"bash\" --login",
        // GNOME Terminal 3.52.1
        @"(?<version>\d+\.\d+\.\d+)") { }
}
