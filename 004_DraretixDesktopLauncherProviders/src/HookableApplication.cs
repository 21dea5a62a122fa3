namespace Draretix.Desktop.Launcher;

/// <summary>
/// An application found on this machine that can be started with its traffic sent to the proxy.
/// ProviderId names the provider that found it and that starts it.
/// </summary>
public record HookableApplication(string Name, string Path, string Version, string Channel, string ProviderId);
