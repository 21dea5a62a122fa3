namespace Draretix.Desktop.Launcher;

/// <summary>
/// A place where an application may be installed, and the channel of the install found there.
/// </summary>
public record PathMapItem(string Path, string Channel);
