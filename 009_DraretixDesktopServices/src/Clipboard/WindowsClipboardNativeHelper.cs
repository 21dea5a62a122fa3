/*
 * Calls user32 and kernel32 directly to peek at the start of the Windows clipboard's Unicode text
 * without reading the whole string. CopyClipboardFirstText opens the clipboard, locks the text
 * handle and wraps the locked block in a stream sized by GlobalSize. It then reads exactly as many
 * bytes as the destination holds. After the clipboard opens, unlock and close run on every path,
 * and every failure returns false instead of throwing.
 */
using System.IO;
using System.Runtime.InteropServices;
using Draretix.Misc.Streams;

namespace Draretix.Desktop.Services.Clipboard;

public static class WindowsClipboardNativeHelper
{
    /// <summary>
    /// These are the standard Win32 clipboard format identifiers for Unicode text and plain ANSI
    /// text.
    /// </summary>
    private const uint CfUnicodetext = 13;
    private const uint CfText = 1;

    [DllImport("user32.dll")]
    private static extern IntPtr GetClipboardData(uint uFormat);

    [DllImport("user32.dll")]
    static extern bool IsClipboardFormatAvailable(uint format);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool OpenClipboard(IntPtr hWndNewOwner);

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool CloseClipboard();

    [DllImport("kernel32.dll")]
    static extern IntPtr GlobalLock(IntPtr hMem);

    [DllImport("kernel32.dll")]
    static extern bool GlobalUnlock(IntPtr hMem);

    [DllImport("kernel32.dll")]
    static extern nuint GlobalSize(IntPtr hMem);

    public static bool ContainsText()
    {
        return IsClipboardFormatAvailable(CfUnicodetext);
    }

    public static unsafe bool CopyClipboardFirstText(Span<byte> destination)
    {
        try {
            // Checking the format first avoids opening the clipboard when it holds no Unicode
            // text.
            if (!IsClipboardFormatAvailable(CfUnicodetext))
                return false;

            // A zero owner opens the clipboard without tying it to any window.
            if (!OpenClipboard(IntPtr.Zero))
                return false;
        } catch {
            return false;
        }

        try {
            // The clipboard owns this handle, so it is locked and read here but never freed.
            var handler = GetClipboardData(CfUnicodetext);

            if (handler == IntPtr.Zero)
                return false;

            var pointer = GlobalLock(handler);

            if (pointer == IntPtr.Zero)
                return false;

            try {
                // GlobalSize gives the allocated block size, which bounds the stream so that a
                // short block makes ReadExact fail instead of reading past the block.
                var size = (long)GlobalSize(handler);
                using var unManagedStream = new UnmanagedMemoryStream((byte*)pointer, size);

                if (!unManagedStream.ReadExact(destination))
                    return false;

                return true;
            }
            finally {
                // Unlock runs in an inner finally so that it happens before CloseClipboard in the
                // outer finally, while the handle is still valid.
                GlobalUnlock(handler);
            }
        } catch {
            return false;
        } finally {
            try {
                CloseClipboard();
            } catch {

            }
        }
    }
}
