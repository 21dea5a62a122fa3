/*
 * Probes the system clipboard with one read; any exception means TextCopy cannot run here.
 */
using TextCopy;

namespace Draretix.Desktop.Services.Clipboard;

internal static class TextCopyHelper
{
    public static bool CanRun()
    {
        try {
            ClipboardService.GetText();

            return true;
        } catch {
            return false;
        }
    }
}
