/*
 * Uses a file in place of the system clipboard, storing text in raw.data under temp/clipboard in
 * the root directory. Every member locks on the instance, so reads and writes within one process
 * don't interleave. Remote copy is not supported. The prefix check always returns true or false,
 * never null, so with this backend CanPaste never falls back to a full parse.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Draretix.Misc.Streams;

namespace Draretix.Desktop.Services.Clipboard;

public class InFileClipboardOperation : IClipboardOperation
{
    private readonly string _preferedPath;
    public bool CanRemoteCopy { get; } = false;

    public InFileClipboardOperation()
    {
        // The folder is created up front so that later writes find it. After this, the field holds
        // the file path rather than the folder.
        _preferedPath = Environment.ExpandEnvironmentVariables(Path.Combine(PathConfig.RootDirectory, "temp", "clipboard"));
        Directory.CreateDirectory(_preferedPath);

        _preferedPath = Path.Combine(_preferedPath, "raw.data");
    }

    public Task<bool> HasText()
    {
        lock (this) {
            var fi = new FileInfo(_preferedPath);

            return Task.FromResult(fi is { Exists: true, Length: > 0 });
        }
    }

    public Task<string> TryGetText()
    {
        string payloadText = null;

        lock (this) {
            // A missing file gives null text, which the aggregator and serializer treat as not
            // pasteable.
            if (File.Exists(_preferedPath)) {
                payloadText = File.ReadAllText(_preferedPath);
            }
        }

        return Task.FromResult(payloadText);
    }

    public ValueTask<bool?> DoesClipboardTextStartsWith(ReadOnlySpan<byte> utf8StartText)
    {
        lock (this) {
            var fi = new FileInfo(_preferedPath);

            // The length check is strictly greater, so a file holding only the prefix answers
            // false. File.WriteAllText writes UTF-8 without a BOM, so the raw bytes line up with
            // the UTF-8 prefix.
            if (fi.Exists && fi.Length > utf8StartText.Length) {
                using var fs = fi.OpenRead();
                Span<byte> buffer = stackalloc byte[utf8StartText.Length];

                // If ReadExact reports that the buffer could not be filled, the answer is false.
                if (!fs.ReadExact(buffer))
                    return new ValueTask<bool?>(false);

                return new ValueTask<bool?>(buffer.SequenceEqual(utf8StartText));
            }

            return new ValueTask<bool?>(false);
        }
    }

    public Task SetText(string text)
    {
        lock (this) {
            File.WriteAllText(_preferedPath, text);
        }

        return Task.CompletedTask;
    }
}
