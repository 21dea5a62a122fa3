using System.Text.Json.Serialization;

namespace Draretix.Desktop.Services.UiSettings
{
    /// <summary>
    /// Serialized by name, so renaming a member breaks saved settings.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum ExternalEditorType
    {
        ShellExecute,
        TextEditor,
        Custom
    }
}
