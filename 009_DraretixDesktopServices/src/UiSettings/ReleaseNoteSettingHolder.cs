/*
 * Keyed string settings persisted in settings-release-note.json through the generic store.
 */
namespace Draretix.Desktop.Services.UiSettings;

public class ReleaseNoteSettingHolder : GenericSettingHolder<string>
{
    public ReleaseNoteSettingHolder() : base("release-note")
    {
    }
}
