/*
 * Abstracts a text clipboard. The prefix check returns null when a backend cannot answer it
 * cheaply.
 */
using System.Threading.Tasks;

namespace Draretix.Desktop.Services.Clipboard;

public interface IClipboardOperation
{

    bool CanRemoteCopy { get;}
    Task SetText(string text);
    ValueTask<bool?> DoesClipboardTextStartsWith(ReadOnlySpan<byte> utf8StartText);
    Task<bool> HasText();
    Task<string?> TryGetText();
}
