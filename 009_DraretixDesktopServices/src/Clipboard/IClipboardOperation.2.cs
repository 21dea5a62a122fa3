/*
 * Clipboard contract: read text, set text, test a UTF-8 prefix, and report remote copy support.
 */
using System;
using System.Threading.Tasks;

namespace Draretix.Desktop.Services.Clipboard;

public interface IClipboardOperation
{
    bool CanRemoteCopy { get; }

    Task<string?> TryGetText();
    
    ValueTask<bool?> DoesClipboardTextStartsWith(ReadOnlySpan<byte> utf8StartText);
    
    Task SetText(string text);
}
