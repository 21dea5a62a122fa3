/*
 * Keyed string settings persisted in settings-ui.json through the generic store.
 */
namespace Draretix.Desktop.Services.UiSettings;

public class UiSettingHolder : GenericSettingHolder<string>
{
    public UiSettingHolder() : base("ui")
    {
    }
}
