/*
 * Reaches the system clipboard through the TextCopy library. On Windows, the prefix check reads
 * only the start of the clipboard's Unicode text through native calls, comparing it with the UTF-8
 * prefix re-encoded as UTF-16 bytes. On other systems the check returns null, and the caller reads
 * the full text. Remote copy is reported only on Windows.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using TextCopy;

namespace Draretix.Desktop.Services.Clipboard;

public class TextCopyClipboardOperation : IClipboardOperation
{
    public async Task<bool> HasText()
    {
        // IsNullOrWhiteSpace treats null text as empty; the null-forgiving operator only silences
        // the compiler.
        return !string.IsNullOrWhiteSpace(await ClipboardService.GetTextAsync()!);
    }

    public Task<string?> TryGetText()
    {
        return ClipboardService.GetTextAsync();
    }

    public ValueTask<bool?> DoesClipboardTextStartsWith(ReadOnlySpan<byte> utf8StartText)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) {
            // For the prefix {"v":"R12N", the 11 ASCII UTF-8 bytes decode to 11 chars, which
            // become 22 UTF-16 bytes in both buffers.
            Span<char> textToStart = stackalloc char[Encoding.UTF8.GetCharCount(utf8StartText)];
            Encoding.UTF8.GetChars(utf8StartText, textToStart);
            var nativeByteCount = Encoding.Unicode.GetByteCount(textToStart);
            Span<byte> clipboardPrefix = stackalloc byte[nativeByteCount];

            Span<byte> expectedPrefix = stackalloc byte[nativeByteCount
            ];
            Encoding.Unicode.GetBytes(textToStart, expectedPrefix);

            // This is false when the clipboard has no Unicode text or fewer bytes than the prefix
            // needs.
            if (!WindowsClipboardNativeHelper.CopyClipboardFirstText(clipboardPrefix))
                return new ValueTask<bool?>(false);

            return new ValueTask<bool?>(expectedPrefix.SequenceEqual(clipboardPrefix));
        }

        // A default ValueTask<bool?> carries null, which means the check is unknown here.
        return new ValueTask<bool?>();
    }

    public Task SetText(string text)
    {
        return ClipboardService.SetTextAsync(text);
    }

    public bool CanRemoteCopy { get; } = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
}
