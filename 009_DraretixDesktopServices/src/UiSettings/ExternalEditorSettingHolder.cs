/*
 * Binds the generic JSON setting store to the name "external-editor", so
 * ExternalEditorConfiguration values persist in settings-external-editor.json; ExternalEditor
 * describes one editor by type, pattern, path and argument.
 */
namespace Draretix.Desktop.Services.UiSettings;

public class ExternalEditorSettingHolder : GenericSettingHolder<ExternalEditorConfiguration>
{
    public ExternalEditorSettingHolder() : base("external-editor")
    {
    }
}

public class ExternalEditorConfiguration
{
    public ExternalEditorConfiguration()
    {
    }
}

public class ExternalEditor
{
    public ExternalEditorType Type { get; set; }

    public string? Pattern { get; set; }

    public string? Path { get; set; }

    public string? Argument { get; set; }
}
