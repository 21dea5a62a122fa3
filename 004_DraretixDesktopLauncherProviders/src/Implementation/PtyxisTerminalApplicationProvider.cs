/*
 * Configures ptyxis through the Lx terminal base: bash --login after --, and a two-part version
 * following "Ptyxis ".
 */
namespace Draretix.Desktop.Launcher.Providers.Implementation;

public class PtyxisTerminalApplicationProvider : LxTerminalApplicationProvider
{
    public PtyxisTerminalApplicationProvider() : base(
        "ptyxis",
        "-- \"bash\" --login",
        // Ptyxis 50
        @"Ptyxis (?<version>\d+\.\d+)") { }
}
