/*
 * Immutable release note status for one version: whether notes are available, whether they were
 * seen, and their optional content.
 */
namespace Draretix.Desktop.Services.Models;

public class ReleaseNoteState
{
    public ReleaseNoteState(string version, bool available, bool seen, string? content)
    {
        Version = version;
        Available = available;
        Seen = seen;
        Content = content;
    }

    public string Version { get; }

    public bool Available { get; }

    public bool Seen { get; }

    public string? Content { get; }
}
