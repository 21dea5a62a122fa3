/*
 * Save scope choice: None, only the filtered view, or only selected items.
 */
namespace Draretix.Desktop.Services.Models;

public enum FileSaveOptionType
{
    None,

    FilterViewOnly,

    SelectedOnly,
}
