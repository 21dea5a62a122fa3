namespace Draretix.Misc.ResourceFiles;

public static class DraretixSharedSetting
{
    /// <summary>
    /// The version of the running core library.
    /// </summary>
    public static string RunningVersion { get; } =
        ThisAssembly.AssemblyInformationalVersion;
}
