/*
 * Editor choices, where ShellExecute means the system's default handler opens the content.
 */
using Draretix.Desktop.Services.Utils;

namespace Draretix.Desktop.Services.UiSettings;

[TypingsExport]
public enum ExternalEditorType
{
    ShellExecute,
    TextEditor,
    Custom
}
